/*
 * Receives events as XML strings and routes each one to the subscribers of its type. The event is
 * handed to a bounded queue for delivery. The office also manages subscriptions and an optional
 * local store for undelivered events. Subscribe and unsubscribe calls wrap a listener or URL in a
 * new BoitePostale and pass it to the Annuaire; they answer with the XML of an AvisPostal whose
 * IsOk attribute reports the outcome. Poste parses the event, gets the recipients from the
 * Annuaire through the per-machine replay filter, and gives the event and that list to the
 * SacPostal. Submitted, sent and refused counts use interlocked increments and are traced on
 * Close.
 */
using Cyravo.Ngv;
using Cyravo.Ngv.Config;
using Cyravo.Ngv.Traqueur;
using NgsData.Event;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Cyravo.CymeVo
{
    //
    // Bureau de poste, transport des événements.
    //
    // - Abonner. Les écouteurs peuvent s'abonner par référence http, en spécifiant mustDeliver,
    //   ou par référence locale (INgcEventsListener).
    //
    // - Désabonner. Avec un type d'événement, l'écouteur est retiré de la liste de ce type ;
    //   avec eventType à null ou vide, il est désabonné de tout.
    //
    // - Poster. Chaque événement est remis aux abonnés de son type, ou à défaut à ceux de "unsubscribed".
    //

    public class BureauDePoste : INgcEventsTalker, INgcEventsListener
    {
        /// <summary>
        /// Info and Verbose traces below stay silent unless the "PostOffice" switch is raised above
        /// its Warning default.
        /// </summary>
        private TraceSwitch     m_Traqueur = TraqueSwitch.GetSwitch("PostOffice", TraceLevel.Warning);
        private Annuaire        m_LAnnuaire;
        private SacPostal       m_LeSacPostal;
        private string          m_NomDuBureau;
        private string          m_WorkingFolder = null;
        private string          m_LogFilePath = null;
        private string          m_LogBackupFilePath = null;
        private PosteRestante   m_PosteRestante = null;
        private int             m_EventsRefusedQty;
        private int             m_EventsSubmittedQty;
        private int             m_EventsSentQty;
        private BoitePostaleFilter m_BoitePostaleFilter;
        private INgcEventFactory2  m_EventFactory;

        /// <summary>
        /// Uses a queue capacity of 1000.
        /// </summary>
        public BureauDePoste(string nomDuBureau)
            : this(nomDuBureau, 1000)
        {
        }

        public BureauDePoste(string nomDuBureau, int capacity)
        {
            m_NomDuBureau = nomDuBureau;

            m_LAnnuaire = new Annuaire();

            m_BoitePostaleFilter = new BoitePostaleFilter();

            m_EventFactory = new NgcEventFactory();

            // The queue is created last and receives this office, once the directory, filter and
            // factory it might use already exist.
            m_LeSacPostal = new SacPostal(capacity, this);
        }

        //
        // Interface INgcEventsTalker
        //
        public string Abonne(INgcEventsListener listener, string eventType)
        {
            AvisPostal avisDePlaquette = new AvisPostal();
            avisDePlaquette.IsOk = false;

            if (m_LAnnuaire != null)
            {
                // Local listeners are always subscribed with mustDeliver false; only URL
                // subscribers can request it.
                bool mustDeliver = false;
                BoitePostale nouvelleBoite = new BoitePostale(listener, mustDeliver);
                // Annuaire.Abonne returns false only when registration throws.
                avisDePlaquette.IsOk = m_LAnnuaire.Abonne(nouvelleBoite, eventType);
            }

            if (avisDePlaquette.IsOk)
            {
                Trace.WriteLineIf(m_Traqueur.TraceInfo, new Stamp(String.Format("<BureauDePoste/>: Abonne(<locallistener>, {0})", eventType)));
            }
            else
            {
                Trace.WriteLineIf(m_Traqueur.TraceWarning, new Stamp(String.Format("<BureauDePoste/>: Fail to Abonne(<locallistener>, {0})", eventType)));
            }

            // The reply is the serialized notice, an NGCEVENTS root with IsOk set to "true" or
            // "false".
            return avisDePlaquette.ToString();
        }

        public string Abonne(string listenerURL, string eventType, bool mustDeliver)
        {
            AvisPostal avisDePlaquette = new AvisPostal();
            avisDePlaquette.IsOk = false;

            if (m_LAnnuaire != null)
            {
                BoitePostale nouvelleBoite = new BoitePostale(listenerURL, mustDeliver);
                avisDePlaquette.IsOk = m_LAnnuaire.Abonne(nouvelleBoite, eventType);
            }

            if (avisDePlaquette.IsOk)
            {
                Trace.WriteLineIf(m_Traqueur.TraceInfo, new Stamp(String.Format("<BureauDePoste/>: Abonne({0}, {1}, {2})", listenerURL, eventType, mustDeliver.ToString())));
            }
            else
            {
                Trace.WriteLineIf(m_Traqueur.TraceWarning, new Stamp(String.Format("<BureauDePoste/>: Fail to Abonne({0}, {1}, {2})", listenerURL, eventType, mustDeliver.ToString())));
            }

            return avisDePlaquette.ToString();
        }

        /// <summary>
        /// The target is used only when activating. Activation is ignored if the machine already
        /// has a filter, and a reset needs only the machine name.
        /// </summary>
        public void ActivateFilter(string machine, INgcEventsListener target, bool activate)
        {
            if (m_BoitePostaleFilter != null)
            {
                if (activate)
                {
                    m_BoitePostaleFilter.SetFilter(machine, target);
                }
                else
                {
                    m_BoitePostaleFilter.ResetFilter(machine);
                }
            }
        }

        /// <summary>
        /// The queue is closed first, then the local store is unsubscribed and closed, and the
        /// final counters are traced last.
        /// </summary>
        public void Close()
        {
            if (m_LeSacPostal != null)
            {
                m_LeSacPostal.Close();
            }

            UseLocalPosteRestante = false;

            object[] args = new object[] { this.EventsSubmittedQty, this.EventsSentQty, this.EventsRefusedQty };
            Trace.WriteLineIf(m_Traqueur.TraceInfo, new Stamp("<BureauDePoste/>: Submitted: {0}, Sent: {1}, Refused: {2}", args));
        }

        public string Desabonne(INgcEventsListener listener, string eventType)
        {
            AvisPostal avisDePlaquette = new AvisPostal();
            avisDePlaquette.IsOk = false;

            if (m_LAnnuaire != null)
            {
                // The new box only serves as a probe: the directory matches it to the registered
                // box for this listener. With a null or empty eventType, that box is marked zombie
                // for every type.
                BoitePostale boite = new BoitePostale(listener, false);
                avisDePlaquette.IsOk = m_LAnnuaire.Desabonne(boite, eventType);
            }

            if (avisDePlaquette.IsOk)
            {
                Trace.WriteLineIf(m_Traqueur.TraceInfo, new Stamp(String.Format("<BureauDePoste/>: Desabonne(<locallistener>, {0})", eventType)));
            }
            else
            {
                Trace.WriteLineIf(m_Traqueur.TraceWarning, new Stamp(String.Format("<BureauDePoste/>: Fail to Desabonne(<locallistener>, {0})", eventType)));
            }

            return avisDePlaquette.ToString();
        }

        public string Desabonne(string listenerUrl, string eventType)
        {
            AvisPostal avisDePlaquette = new AvisPostal();
            avisDePlaquette.IsOk = false;

            if (m_LAnnuaire != null)
            {
                BoitePostale boite = new BoitePostale(listenerUrl, false);
                avisDePlaquette.IsOk = m_LAnnuaire.Desabonne(boite, eventType);
            }

            if (avisDePlaquette.IsOk)
            {
                Trace.WriteLineIf(m_Traqueur.TraceInfo, new Stamp(String.Format("<BureauDePoste/>: Desbonne({0}, {1})", listenerUrl, eventType)));
            }
            else
            {
                Trace.WriteLineIf(m_Traqueur.TraceWarning, new Stamp(String.Format("<BureauDePoste/>: Fail to Desabonne({0}, {1})", listenerUrl, eventType)));
            }

            return avisDePlaquette.ToString();
        }

        public void IncrementEventsRefusedQty()
        {
            Interlocked.Increment(ref m_EventsRefusedQty);
        }

        public void IncrementEventsSentQty()
        {
            Interlocked.Increment(ref m_EventsSentQty);
        }

        public void IncrementEventsSubmittedQty()
        {
            Interlocked.Increment(ref m_EventsSubmittedQty);
        }

        /// <summary>
        /// Returns an AvisPostal reply whose IsOk tells whether the queue accepted the event.
        /// Parse, lookup and queue errors refuse the event quietly; only a bad event format escapes
        /// to the caller.
        /// </summary>
        public string Poste(string ev)
        {
            bool isOk = false;
            AvisPostal avisDePlaquette = null;

            try
            {
                string evType = "BadEvent";
                string machine = "UnknownMachine";
                int extKey = 0;
                // Every call is counted as submitted before parsing, malformed events included.
                IncrementEventsSubmittedQty();

                try
                {
                    INgcEvent ngsEvent = m_EventFactory.CreateFromXml(ev);
                    // The UserName value is read and discarded.
                    machine = ngsEvent.GetValue("MachineName");
                    evType = ngsEvent.GetValue("Type");
                    ngsEvent.GetValue("UserName");
                    // ExtKey must be an integer: "12" gives 12. A non-numeric value throws
                    // FormatException, which refuses the event; a null value makes int.Parse throw
                    // ArgumentNullException, which becomes BadEventFormat.
                    extKey = int.Parse(ngsEvent.GetValue("ExtKey"));

                    // An event with a send time but no receive time is stamped now and
                    // re-serialized, so subscribers get the XML with the new stamp.
                    if (ngsEvent.ReceivedAt == DateTimeOffset.MinValue && ngsEvent.SentAt != DateTimeOffset.MinValue)
                    {   // Accept events transiting via http (even from an old NgServer)
                        ngsEvent.ReceivedAt = DateTimeOffset.Now;
                        ev = ngsEvent.ToXml();
                    }

                    // The machine's replay filter may narrow the list. An empty result falls back
                    // to the "unsubscribed" subscribers.
                    ListeSuiviPostal suiviPostal = m_LAnnuaire[evType, machine, m_BoitePostaleFilter];

                    isOk = m_LeSacPostal.FireAndForget(ev, suiviPostal);
                }
                catch (ArgumentNullException)
                {
                    // This exception is considered significant, and is thrown to the caller
                    throw new NgvServerException("Bad NgcEvent format", ENgvServerErrorCode.BadEventFormat);
                }
                catch (Exception)
                {
                    // Event refused.
                }

                // Every event that reaches this point is counted once as sent or as refused,
                // according to whether the queue accepted it.
                if (isOk)
                {
                    Trace.WriteLineIf(m_Traqueur.TraceVerbose, new Stamp(String.Format("<Global/>: Poste({0}, {1}, {2})", machine, extKey, evType)));
                    IncrementEventsSentQty();
                }
                else
                {
                    Trace.WriteLineIf(m_Traqueur.TraceWarning, new Stamp(String.Format("<Global/>: Cannot accept Poste({0}, {1}, {2})", machine, extKey, evType)));
                    IncrementEventsRefusedQty();
                }
            }
            catch (NgvServerException)
            {
                // Re-throw, but do not log as an exception ...
                throw;
            }
            catch (Exception x)
            {   // Ne pas rejeter la faute à l'appelant, côté serveur.
                Trace.WriteLineIf(m_Traqueur.TraceError, new Stamp(String.Format("<Global/>: Poste: {0}", x.ToString())));
            }

            avisDePlaquette = new AvisPostal();
            avisDePlaquette.IsOk = isOk;

            return avisDePlaquette.ToString();
        }

        public string WorkingFolder
        {
            get
            {
                // The folder is resolved once and cached; an empty stored value triggers
                // resolution again.
                if (string.IsNullOrEmpty(m_WorkingFolder))
                {
                    string dataFolder = null;
                    string masterComponent = null;

                    using (NgvSettings isp = NgvSettings.GetSettings(false))
                    {   // Xml Settings Provider (to config).
                        // MasterComponentName is tried first, then ComponentName. The first one
                        // found names the section whose DataFolder is read.
                        masterComponent = isp.GetValue("MasterComponentName");
                        if (string.IsNullOrEmpty(masterComponent))
                        {
                            masterComponent = isp.GetValue("ComponentName");
                        }
                        if (!string.IsNullOrEmpty(masterComponent))
                        {
                            dataFolder = isp.GetValue(masterComponent, "DataFolder");
                        }
                    }

                    if (string.IsNullOrEmpty(dataFolder))
                    {   // Not in the config.
                        // Used when no component name or DataFolder is configured, after a warning
                        // trace.
                        dataFolder = @"c:\Cyravo\Config\Pilot\CymeVo";
                        Trace.WriteLineIf(m_Traqueur.TraceWarning, new Stamp(String.Format("<BureauDePoste/>: WorkingFolder: Cannot get {0}/DataFolder. Assuming {1}", masterComponent, dataFolder)));
                    }

                    // Assigned through the setter so the folder is created now; the stored path is
                    // absolute, while the trace below shows the configured text.
                    WorkingFolder = Path.GetFullPath(dataFolder);
                    Trace.WriteLineIf(m_Traqueur.TraceInfo, new Stamp(String.Format("<BureauDePoste/>: WorkingFolder set to {0}", dataFolder)));
                }

                return m_WorkingFolder;
            }

            set
            {
                // Stored before the creation attempt, so after a failure the getter still returns
                // this value; the exception is traced and rethrown.
                m_WorkingFolder = value;

                // Create it now.
                try
                {
                    if (!Directory.Exists(m_WorkingFolder))
                    {
                        Directory.CreateDirectory(m_WorkingFolder);
                    }
                }
                catch
                {
                    Trace.WriteLineIf(m_Traqueur.TraceError, new Stamp(String.Format("<BureauDePoste/>: Cannot create working folder {0}", m_WorkingFolder)));

                    throw;
                }
            }
        }

        public string LogFilePath
        {
            get
            {
                if (string.IsNullOrEmpty(m_LogFilePath))
                {
                    // Example: office "Main" in folder D:\Data gives D:\Data\MainLog.txt. The path
                    // is cached, so changing WorkingFolder later does not move it.
                    m_LogFilePath = Path.Combine(WorkingFolder, String.Format("{0}Log.txt", m_NomDuBureau));
                }

                return m_LogFilePath;
            }
        }

        public string LogBackupFilePath
        {
            get
            {
                if (string.IsNullOrEmpty(m_LogBackupFilePath))
                {
                    // Example: D:\Data\MainLog.txt gives D:\Data\MainLog.bak.
                    m_LogBackupFilePath = Path.ChangeExtension(LogFilePath, ".bak");
                }

                return m_LogBackupFilePath;
            }
        }

        public bool UseLocalPosteRestante
        {
            get
            {
                return (m_PosteRestante != null);
            }

            // Setting the state the office is already in does nothing.
            set
            {
                if (m_PosteRestante != null)
                {   // To desactivate
                    if (!value)
                    {
                        // A null event type unsubscribes the store from every type before it is
                        // closed.
                        this.Desabonne(m_PosteRestante, null);

                        m_PosteRestante.Close();
                        m_PosteRestante = null;
                    }
                }
                else
                {   // To activate
                    if (value)
                    {
                        // Reading WorkingFolder here resolves and creates the folder if needed.
                        m_PosteRestante = new PosteRestante(WorkingFolder, m_NomDuBureau, 50000);

                        // The store gets events that found no subscriber, through the Annuaire's
                        // "unsubscribed" fallback, and events of type "failure".
                        Abonne(m_PosteRestante, "unsubscribed");
                        Abonne(m_PosteRestante, "failure");
                    }
                }
            }
        }

        public int EventsSubmittedQty
        {
            // Counters are written with Interlocked but read directly, so a read may lag a
            // concurrent increment.
            get { return m_EventsSubmittedQty; }
        }

        public int EventsSentQty
        {
            get { return m_EventsSentQty; }
        }

        public int EventsRefusedQty
        {
            get { return m_EventsRefusedQty; }
        }

        public int FifoLevel
        {
            get
            {
                int fifoLevel = 0;
                if (m_LeSacPostal != null)
                {
                    // Reports how many letters the queue currently holds, or 0 when there is no
                    // queue.
                    fifoLevel = m_LeSacPostal.LettresQty;
                }

                return fifoLevel;
            }
        }

        internal Annuaire Annuaire
        {
            get { return m_LAnnuaire; }
        }
    }
}
