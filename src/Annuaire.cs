namespace Cyravo.CymeVo
{
    //
    // Liste des boites postales tenue à jour par le bureau de poste.
    //

    using NgsData.Event;
    using System;

    /// <summary>
    /// Subscription directory: the white pages hold one box per distinct correspondent, the yellow
    /// pages hold per-event-type lists that reference those same boxes.
    /// </summary>
    class Annuaire
    {
        private ListeBoitePostale m_PagesBlanches = new ListeBoitePostale();
        private PagesJaunes m_PagesJaunes = new PagesJaunes();

        internal Annuaire()
        {
        }

        internal bool Abonne(BoitePostale nouvelleBoite, string eventType)
        {
            bool isOk = true;

            try
            {
                // Reuses an existing box for the same correspondent, so a listener subscribed to
                // several types shares one box and one set of counters.
                BoitePostale boite = m_PagesBlanches.AddBoitePostaleByHomonym(nouvelleBoite);

                ListeBoitePostale annuaire = m_PagesJaunes[eventType];      // type null or empty (unsubscribe to every) is validated in PagesJaunes
                if (annuaire != null)
                {
                    annuaire.AddBoitePostaleByObjectReference(boite);
                }
            }
            catch
            {
                // Any failure while registering is reported as false rather than thrown, since
                // callers turn this into an XML notice.
                isOk = false;
            }

            return isOk;
        }

        internal bool Desabonne(BoitePostale boite, string eventType)
        {
            if (!string.IsNullOrEmpty(eventType))
            {   // Named type subscription cancel
                ListeBoitePostale annuaire = m_PagesJaunes[eventType];
                if (annuaire != null)
                {
                    annuaire.RemoveBoitePostaleByHomonym(boite);
                }
            }
            else
            {   // Canceling 'forever' or 'Desabonne' in pagesblanches
                BoitePostale boiteTrouvee = m_PagesBlanches.FindActiveBoitePostaleByHomonym(boite);
                if (boiteTrouvee != null)
                {
                    FormulaireDEnvoi formulaire = null;

                    // Optimistic update: re-read the form and retry while another thread bumps the
                    // version, up to 10 attempts.
                    int retries = 10;
                    do
                    {
                        formulaire = boiteTrouvee.GetFormulaire();
                        formulaire.Zombie = true;

                        // On the last attempt the version check is bypassed so the zombie flag is
                        // written even under contention.
                        if (retries == 1)
                        {   // Last chance, brutal set.
                            formulaire.IgnoreMidAirCollision = true;
                        }
                    }
                    while ((boiteTrouvee.SetFormulaire(formulaire) != formulaire.Version) && (--retries > 0));
                }
            }

            return true;    // Always report success.
        }

        internal ListeSuiviPostal this[String eventType]
        {
            get { return this[eventType, null, null]; }
        }

        /// <summary>
        /// While the replay filter is set for the machine, only its target among the type's
        /// subscribers is kept; the directory's own list keeps its subscribers.
        /// </summary>
        internal ListeSuiviPostal this[String eventType, string machine, BoitePostaleFilter filtre]
        {
            get
            {
                ListeSuiviPostal listeSuiviPostal = null;
                bool estNouvelle = true;
                ListeBoitePostale abonnes = m_PagesJaunes[eventType];
                if (filtre != null)
                {
                    abonnes = filtre.FilterList(machine, abonnes);
                }

                // A fresh tracking list is built on each lookup, so delivery works on a snapshot
                // of the subscribers.
                listeSuiviPostal = abonnes.NewListeSuiviPostal(estNouvelle);
                
                if (listeSuiviPostal.Count == 0)
                {
                    // Falls back to the "unsubscribed" list so an event with no subscriber of its
                    // type still reaches the fallback subscribers.
                    listeSuiviPostal = m_PagesJaunes["unsubscribed"].NewListeSuiviPostal(estNouvelle);  // No subscriber: always send something
                }

                return listeSuiviPostal;
            }
        }
    }
}
