/*
 * Holds one subscriber's delivery state behind a lock: its local listener or URL, its delivery
 * options, and its success, error and pending counts. A version number supports optimistic
 * updates. A caller reads a FormulaireDEnvoi snapshot with GetFormulaire, changes it, and writes
 * it back with SetFormulaire. The write is applied only if the version still matches or an
 * overwrite is forced; otherwise the caller re-reads and retries. The reference count is kept
 * apart from the lock and changed with interlocked operations.
 */
namespace Cyravo.CymeVo
{
    //
    // Une boite postale => un abonné au bureau de poste.
    //
    // Toutes les méthodes publiques sont thread-safe.
    //
    using Cyravo.Ngv.Traqueur;
    using NgsData.Event;
    using System;
    using System.Threading;

    class BoitePostale
    {
        // Informations d'abonnement.
        private int             m_Version;
        /// <summary>
        /// Counts forced overwrites; SetFormulaire reads it into the snapshot but never takes it
        /// back from a form.
        /// </summary>
        private int             m_OverwriteQty;
        /// <summary>
        /// Counts every write whose version did not match, whether it was rejected or forced
        /// through.
        /// </summary>
        private int             m_MidAirCollisionQty;
        /// <summary>
        /// Changed only through Interlocked, never under m_Locker, and never copied back from a
        /// form.
        /// </summary>
        private int             m_ReferenceQty;
        private INgcEventsListener  m_Listener;
        private string          m_ListenerURL;
        /// <summary>
        /// Both constructors assign it, so this initial value is always replaced.
        /// </summary>
        private bool            m_MustDeliver = true;
        private int             m_MaxRetries = 2;
        private DateTime        m_LastSuccessTime = DateTime.MinValue;
        private int             m_ErrorsSinceLastSuccess;
        private bool            m_Zombie;

        // Informations de distribution.
        private int             m_SuccessQty;
        private int             m_SubmittedQty;
        private int             m_PendingQty;
        private int             m_ErrorsQty;

        // Implémentation.
        private object          m_Locker = new object();

        internal BoitePostale(INgcEventsListener listener, bool mustDeliver)
        {
            m_Listener = listener;
            m_MustDeliver = mustDeliver;
        }

        /// <summary>
        /// A URL subscriber has no local listener; IsSameCorrespondant then matches boxes on the
        /// URL alone.
        /// </summary>
        internal BoitePostale(string listenerURL, bool mustDeliver)
        {
            m_ListenerURL = listenerURL;
            m_MustDeliver = mustDeliver;
            m_Listener = null;
        }

        internal int DecrementeReferences()
        {
            return Interlocked.Decrement(ref m_ReferenceQty);
        }

        /// <summary>
        /// Copies every field under the lock so the snapshot is consistent, and clears
        /// IgnoreMidAirCollision so a forced overwrite must be requested again on each write.
        /// </summary>
        internal FormulaireDEnvoi GetFormulaire()
        {
            FormulaireDEnvoi formulaire = new FormulaireDEnvoi();

            lock (m_Locker)
            {
                formulaire.Version = m_Version;
                formulaire.OverwriteQty = m_OverwriteQty;
                formulaire.IgnoreMidAirCollision = false;
                formulaire.Listener = m_Listener;
                formulaire.ListenerURL = m_ListenerURL;
                formulaire.MaxRetries = m_MaxRetries;
                formulaire.MustDeliver = m_MustDeliver;
                formulaire.LastSuccessTime = m_LastSuccessTime;
                formulaire.ErrorsSinceLastSuccess = m_ErrorsSinceLastSuccess;
                formulaire.Zombie = m_Zombie;
                formulaire.SuccessQty = m_SuccessQty;
                formulaire.ErrorsQty = m_ErrorsQty;
                formulaire.MidAirCollisionQty = m_MidAirCollisionQty;
                formulaire.PendingQty = m_PendingQty;
                formulaire.SubmittedQty = m_SubmittedQty;
                // The reference count is read here without Interlocked, so it can be one step
                // behind a concurrent increment.
                formulaire.ReferenceQty = References;
            }

            return formulaire;
        }

        internal int IncrementeReferences()
        {
            return Interlocked.Increment(ref m_ReferenceQty);
        }

        /// <summary>
        /// Returns false for a null form and true otherwise only when both URLs are equal (ordinal
        /// string equality). When the URLs are null on both sides, the local listeners must also be
        /// the same object reference.
        /// </summary>
        internal bool IsSameCorrespondant(FormulaireDEnvoi formulaireAutreBoite)
        {
            bool isNotTheSame = false;

            if (formulaireAutreBoite == null)
            {
                return isNotTheSame;
            }
            else
            {
                lock (m_Locker)
                {
                    if ((m_ListenerURL != formulaireAutreBoite.ListenerURL) || (m_ListenerURL == null && m_Listener != formulaireAutreBoite.Listener))
                    {
                        return isNotTheSame;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the version the caller should compare with its form's Version: equal means the
        /// write was applied, different means it was rejected. A null form returns 0.
        /// </summary>
        internal int SetFormulaire(FormulaireDEnvoi formulaire)
        {
            int versionAttendue = 0;

            if (formulaire != null)
            {
                lock (m_Locker)
                {
                    versionAttendue = m_Version;

                    // A form read before another writer committed carries an older version and is
                    // applied only if the caller forced it.
                    if ((formulaire.Version == m_Version) || formulaire.IgnoreMidAirCollision)
                    {
                        m_Listener = formulaire.Listener;
                        m_ListenerURL = formulaire.ListenerURL;
                        m_MaxRetries = formulaire.MaxRetries;
                        m_MustDeliver = formulaire.MustDeliver;
                        m_LastSuccessTime = formulaire.LastSuccessTime;
                        m_ErrorsSinceLastSuccess = formulaire.ErrorsSinceLastSuccess;
                        m_Zombie = formulaire.Zombie;
                        m_SuccessQty = formulaire.SuccessQty;
                        m_ErrorsQty = formulaire.ErrorsQty;
                        m_MidAirCollisionQty = formulaire.MidAirCollisionQty;
                        m_PendingQty = formulaire.PendingQty;
                        m_SubmittedQty = formulaire.SubmittedQty;

                        // Example: box at version 6, forced form at version 5. The fields are
                        // applied, both counters rise, and 5 is returned so the caller's
                        // comparison succeeds. The version then moves to 7.
                        if (formulaire.Version != m_Version)
                        {   // Collision détectée, overwrite demandé.
                            m_MidAirCollisionQty++;
                            m_OverwriteQty++;
                            versionAttendue = formulaire.Version; // Réponse OK forcée.
                        }

                        // The flag is cleared on the caller's form, so reusing that form for a
                        // second write needs the flag set again.
                        formulaire.IgnoreMidAirCollision = false;
                        // Each applied write bumps the version, so any snapshot taken before it
                        // now fails the version check.
                        m_Version++;
                    }
                    else
                    {   // Mauvaise version, et overwrite Non autorisé.
                        // Nothing else changes, and the current version is returned; because it
                        // differs from the form's version, the caller knows to re-read and retry.
                        m_MidAirCollisionQty++;
                    }
                }
            }

            return versionAttendue;
        }

        /// <summary> Nombre de références actuelles sur cette boite.</summary>
        internal int References
        {
            get { return m_ReferenceQty; }
        }
    }
}
