/*
 * Sends events, serialized to XML, to a remote listener at a URL, either at once or through a
 * persistent FIFO that a background thread drains in order. With depth zero, Poste sends
 * synchronously through _Poste; otherwise Poste inserts into the FIFO and signals an
 * AutoResetEvent that wakes the Tournee thread, which sends the head event and extracts it only
 * once it is accepted. Callers and the thread share the volatile state field: Clear and Dispose
 * set Cleaning or Stopping, and the thread acts on that and moves it back to Running or on to
 * Stopped. While a notification factory is set, the thread also posts a StillAlive event once
 * nothing has been sent for the watchdog delay.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Cyravo.Ngv;
using Cyravo.Ngv.Config;
using Cyravo.Ngv.Traqueur;

namespace Cyravo.CymeVo
{
    /// <summary>
    /// Pipe d'événements #NGC persistant.<br/>
    /// Ce pipe d'événements offre une interface pour communiquer
    /// avec un service NGC, pour lui poster des évènements #NGC de type Xml
    /// </summary>
    public class NgcEventPipe : INgcEventPipe, IDisposable
    {
        #region " EventPipe state "

        /// <summary>
        /// Lifecycle of the pipe: Rising during construction and Running afterwards. Clear requests
        /// Cleaning and Dispose requests Stopping. Only the worker thread sets Stopped, once the
        /// FIFO is empty during Stopping, and that ends its loop.
        /// </summary>
        private enum State
        {
            Rising,
            Running,
            Cleaning,
            Stopping,
            Stopped,
        }

        #endregion

        #region " Attibuts "

        INotifFactory _NotifFactory;
        TimeSpan _SilenceMaximum;
        CallbackDelegate Callback;
        /// <summary>
        /// Volatile because caller threads write it while the worker loop keeps reading it without
        /// a lock.
        /// </summary>
        private volatile State m_State;
        /// <summary>
        /// Exists only when depth is nonzero; without a signal the worker still wakes every 1000
        /// ms.
        /// </summary>
        private AutoResetEvent m_Detente;

        string _DataFolder;
        IFifo<INgcEvent> m_EventFifo;
        private Thread m_Tournee;
        private string m_TourneeName;
        private INgcEventsListener m_Target;
        private String m_TargetUrl;
        private TraceSwitch m_Traqueur;
        private bool m_MustStampSentAt;
        /// <summary>
        /// Deadline for the next StillAlive. MaxValue means none is scheduled, and it stays so
        /// until the worker finishes a pass over a non-empty queue with a notification factory set,
        /// so no StillAlive is sent before the first real event.
        /// </summary>
        private DateTimeOffset _EndOfSilence;
        /// <summary>
        /// Guards _SilenceMaximum and the deadline shift made in the StillAliveWatchdogDelay
        /// setter.
        /// </summary>
        private Object m_StillAliveWatchdogDelayLocker;
        /// <summary>
        /// Result of the latest send attempt; null when that attempt threw before a notice was
        /// built.
        /// </summary>
        private AvisPostal _dernierAvisPostal;

        private INgcEventFactory2 MyEventFactory { get; set; }

        #endregion

        #region " Constructors "

        /// <param name="targetUrl">URL of #NGC communication service</param>
        public NgcEventPipe(string fifoName, string targetUrl, Int32 depth)
            : this(fifoName, targetUrl, depth, false, true, null)
        {
        }

        /// <param name="targetUrl">URL of #NGC communication service</param>
        public NgcEventPipe(string fifoName, string targetUrl, Int32 depth, bool mustClean, bool mustStampSentAt)
            : this(fifoName, targetUrl, depth, mustClean, mustStampSentAt, null)
        {
        }

        /// <summary>
        /// The lock object must exist before StillAliveWatchdogDelay is set below, because its
        /// setter locks it. The setter shifts the still-default _EndOfSilence, which is why the
        /// next line resets it to MaxValue afterwards.
        /// </summary>
        public NgcEventPipe(string fifoName, string targetUrl, Int32 depth, bool mustClean, bool mustStampSentAt, INgcEventFactory2 myEventFactory)
        {
            m_StillAliveWatchdogDelayLocker = new Object();
            m_MustStampSentAt = mustStampSentAt;
            m_TargetUrl = targetUrl;
            StillAliveWatchdogDelay = new TimeSpan(0, 0, 30);
            _EndOfSilence = DateTimeOffset.MaxValue;
            m_Traqueur = TraqueSwitch.GetSwitch("NgcEvents", TraceLevel.Warning);
            // Rising is set before the thread starts, so Tournee spins until the constructor sets
            // Running, after every field is in place.
            m_State = State.Rising;

            if (myEventFactory != null)
            {
                MyEventFactory = myEventFactory;
            }
            else
            {
                MyEventFactory = new NgcEventFactory();
            }

            // Must follow the MyEventFactory assignment, since the setter writes Creator on that
            // factory.
            NotifFactory = null;

            // Depth 0 means no FIFO, thread or signal: Poste sends synchronously, Count returns -1
            // and Clear does nothing.
            if (depth == 0)
            {
                // Mode Fifo statique
                m_Tournee = null;
            }
            else
            {
                // Mode Fifo dynamique
                m_EventFifo = new FifoPersist<INgcEvent>(
                    EventPipeFolder, fifoName, depth,
                    MyEventFactory,
                    new ByReceivedStampComparer(),
                    mustClean
                    );
                // Background thread, so it never keeps the process alive on exit.
                m_Tournee = new Thread(new ThreadStart(Tournee));
                m_Tournee.IsBackground = true;
                // The thread name is the URL with the process id appended, with no separator.
                m_TourneeName = targetUrl + Process.GetCurrentProcess().Id;
                m_Tournee.Name = m_TourneeName;
                m_Detente = new AutoResetEvent(false);
                m_Tournee.Start();
            }

            Trace.WriteLineIf(m_Traqueur.TraceInfo, new Stamp("<NgcEventPipe/>: Initialising pipe with {0} (depth = {1})", new object[] { m_TargetUrl, depth }));
            m_State = State.Running;
        }

        #endregion

        #region " Methodes "

        /// <summary>
        /// Returns true only when the listener's answer parses as OK. If Target resolves to null,
        /// the call throws, lands in the general catch and yields false. NgvServerException is
        /// rethrown so Tournee can act on its error code; in direct mode it reaches the caller of
        /// Poste.
        /// </summary>
        private bool _Poste(INgcEvent ev)
        {
            Boolean result = false;
            AvisPostal avisPostal = null;
            try
            {
                if (m_MustStampSentAt)
                {
                    // The sender stamps SentAt and resets ReceivedAt, which the receiving service
                    // fills in.
                    ev.SentAt = DateTimeOffset.Now;
                    ev.ReceivedAt = DateTimeOffset.MinValue;   // Sera modifié par le récepteur (service #NGC)
                }

                avisPostal = new AvisPostal(Target.Poste(ev.ToXml()));
                result = avisPostal.IsOk;
            }
            catch (NgvServerException)
            {
                // Certains codes d'erreur remontés par le serveur sont
                // intelligibles par le tourné, et ont été transmises au client lourd.
                throw;
            }
            catch (Exception ex)
            {
                // Dropping the cached proxy makes the next send resolve a fresh one through
                // Target.
                this.m_Target = null;
                Trace.WriteLineIf(m_Traqueur.TraceInfo, new Stamp("<NgcEventPipe/>: Cannot Poste({0}) to {1}: {2}", new object[] { ev.GetValue("Type"), m_TargetUrl, ex.GetType() }));
            }
            finally
            {
                // Runs on every path, so GetLastNetworkStatus always reflects the latest attempt,
                // including null after a failure.
                _dernierAvisPostal = avisPostal;
            }
            return result;
        }

        public void Clear()
        {
            // A pipe of depth 0 has no FIFO, so there is nothing to clear.
            if (m_State == State.Running && m_Tournee != null)
            {
                // Hands the emptying of the FIFO to the worker thread, which extracts everything
                // and sets Running back as its acknowledgement.
                m_State = State.Cleaning;
                m_Detente.Set();

                // Polls up to 100 times at 50 ms, so the caller blocks for at most about 5000 ms.
                Int32 delayMax = 100;
                Int32 wait_msecond = 50;
                for (int ix = 0; ix < delayMax; ix++)
                {
                    if (m_State == State.Cleaning)
                    {
                        Thread.Sleep(wait_msecond);
                    }
                    else
                    {
                        Trace.WriteLineIf(m_Traqueur.TraceWarning, new Stamp("<NgcEventPipe/>: FIFO {0} has been cleaned.", new object[] { m_EventFifo != null ? m_EventFifo.Name : ("<Unknown>") }));
                        break;
                    }
                }

                // On timeout the state is forced back to Running so Poste keeps accepting; the
                // FIFO may not have been emptied.
                if (m_State == State.Cleaning)
                {
                    // Time out, the thread has not started to clean, state have not been moved back to Running
                    m_State = State.Running;
                    Trace.WriteLineIf(m_Traqueur.TraceError, new Stamp("<NgcEventPipe/>: Clean() timeout after {0} ms", new object[] { delayMax * wait_msecond }));
                }
            }
        }

        /// <summary>
        /// Does not wait for the worker: with Stopping set, the thread keeps sending until the FIFO
        /// is empty and only then sets Stopped and closes the signal. Clearing m_Tournee makes
        /// Count return -1 at once, and clearing NotifFactory stops StillAlive events.
        /// </summary>
        public void Dispose()
        {
            if (m_Tournee != null)
            {
                m_State = State.Stopping;
                try
                {
                    m_Detente.Set();
                    m_Tournee = null;
                }
                catch
                {
                }
                Callback = null;
                NotifFactory = null;
            }

            Trace.WriteLineIf(m_Traqueur.TraceInfo, new Stamp("<NgcEventsStore/>: Disposing pipe with {0}", new Object[] { m_TargetUrl }));
        }

        /// <summary>
        /// Returns null before any send attempt, or when the last attempt threw.
        /// </summary>
        public INetworkStatus GetLastNetworkStatus()
        {
            if (this._dernierAvisPostal != null)
            {
                return new NetworkStatus(this._dernierAvisPostal.Network);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// A null event returns false. Rising, Running and Cleaning accept events; Stopping and
        /// Stopped refuse them.
        /// </summary>
        public bool Poste(INgcEvent ev)
        {
            bool result = false;
            if (ev == null)
            {
                return result;
            }

            if ((m_State == State.Rising) || (m_State == State.Running) || (m_State == State.Cleaning))
            {
                // In queued mode the result only says whether the FIFO took the event; the actual
                // send happens later on the worker thread.
                if (m_Tournee != null)
                {
                    // Mode Fifo dynamique
                    result = m_EventFifo.Insert(ev);
                    m_Detente.Set();
                    return result;
                }

                // Direct mode: the result is the listener's own acceptance.
                result = _Poste(ev);
                if (result)
                {
                    Trace.WriteLineIf(m_Traqueur.TraceVerbose, new Stamp("<NgcEventPipe/>: Poste({0}) accepted by {1}", new object[] { ev.GetValue("Type"), m_TargetUrl }));
                    return result;
                }
                Trace.WriteLineIf(m_Traqueur.TraceInfo, new Stamp("<NgcEventPipe/>: Poste({0}) refused by {1}", new object[] { ev.GetValue("Type"), m_TargetUrl }));
                return result;
            }
            Trace.WriteLineIf(m_Traqueur.TraceWarning, new Stamp("<NgcEventPipe/>: Not Ready to Poste({0}) to {1}", new object[] { ev.GetValue("Type"), m_TargetUrl }));
            return false;
        }

        /// <summary>
        /// Définir une fonction de rappel
        /// </summary>
        /// <param name="callback">fonction de rappel</param>
        public void SetCallback(CallbackDelegate callback)
        {
            // The worker calls this with Count after each pass over a non-empty queue; it is never
            // called in direct mode.
            this.Callback = callback;
        }

        #endregion

        /// <summary>
        /// The flag remembers whether the last outcome was an acceptance, so accepted and refused
        /// are traced only when the outcome changes. Because it starts false, refusals before the
        /// first acceptance are not traced.
        /// </summary>
        void Tournee()
        {
            bool envoiEnAttenteEnBaseTminus1 = false;
            // Attend que le state soit autre que 'rising'
            while (m_State == State.Rising)
            {
                // Waits for the constructor to set Running.
                Thread.Sleep(30);
            }
            Trace.WriteLineIf(m_Traqueur.TraceWarning, new Stamp("<NgcEventPipe/>: Thread started for {0}.", new Object[] { m_TargetUrl }));
            // Stopping keeps the loop alive so the queue is drained before the thread ends.
            while ((m_State == State.Running) || (m_State == State.Stopping) || (m_State == State.Cleaning))
            {
                try
                {
                    // The 1000 ms timeout keeps the StillAlive check running even when nothing
                    // signals the thread.
                    m_Detente.WaitOne(1000, true);

                    if (m_State == State.Cleaning)
                    {
                        // Clear's request: extract until the FIFO reports empty, then acknowledge
                        // by setting Running.
                        while (m_EventFifo.Extract() != null)
                        {
                            // Vide
                        }
                        m_State = State.Running;
                    }

                    // Peeks at the head only; it is extracted after the listener accepts it.
                    INgcEvent ev = m_EventFifo.ReadButDontExtract(0);    // ev is null if no more event in the queue
                    // Stopping becomes Stopped only once nothing is left to send; the loop test
                    // then ends the thread.
                    if ((m_State == State.Stopping) && (ev == null))
                    {
                        m_State = State.Stopped;
                    }

                    // Empty queue: post StillAlive if the deadline has passed, then skip the
                    // callback for this wake-up.
                    if (ev == null)
                    {
                        if (DateTimeOffset.Now > _EndOfSilence)
                        {
                            // The local copy protects against Dispose clearing NotifFactory
                            // between the null check and its use.
                            INotifFactory notif = this.NotifFactory;
                            if (notif != null)
                            {
                                INotifCreator Createur = notif.Creator;
                                INgcEvent ev2 = MyEventFactory.CreateFromType("StillAlive");
                                ev2.SetValue("MachineName", Createur.Host);
                                ev2.SetValue("SerialNumber", Createur.SerialNumber);
                                ev2.SetValue("CreatorClass", Createur.Class);
                                ev2.SetValue("CreatorSubClass", Createur.SubClass);
                                ev2.SetValue("CreatorId", Createur.Id);
                                _Poste(ev2);
                                _EndOfSilence = DateTimeOffset.Now + StillAliveWatchdogDelay;
                            }
                        }
                        continue;
                    }

                    // Sends head events in FIFO order until one fails. For example, with three
                    // queued and the third refused, two are extracted and the third stays at the
                    // head to be retried on the next wake-up, so the callback sees Count 1.
                    while (ev != null)
                    {
                        try
                        {
                            INgcEvent EnvoiRealise = ev;
                            if (_Poste(ev))
                            {
                                m_EventFifo.Extract();
                                ev = m_EventFifo.ReadButDontExtract(0);
                                if (!envoiEnAttenteEnBaseTminus1)
                                {
                                    Trace.WriteLineIf(m_Traqueur.TraceInfo, new Stamp("<NgcEventPipe/>: Poste({0}) accepted by {1}", new object[] {EnvoiRealise.GetValue("Type"),m_TargetUrl }));
                                    envoiEnAttenteEnBaseTminus1 = true;
                                }
                            }
                            else
                            {
                                ev = null;
                                if (envoiEnAttenteEnBaseTminus1)
                                {
                                    Trace.WriteLineIf(m_Traqueur.TraceInfo, new Stamp("<NgcEventPipe/>: Poste({0}) refused by {1}", new object[] { EnvoiRealise.GetValue("Type"), m_TargetUrl }));
                                    envoiEnAttenteEnBaseTminus1 = false;
                                }
                            }
                        }
                        catch (NgvServerException ngvEx)
                        {
                            // The listed codes mean the event can never be delivered, so it is
                            // dropped and the next one is tried; any other code keeps it at the
                            // head and ends this pass.
                            switch (ngvEx.ErrorCode)
                            {
                                // Ce sont des codes d'erreurs qui sont connus
                                // par le tourné : ils sont remontées du seveur au client (lourd)
                                // On peut jeter le message qui est en bas de la Fifo.
                                case ENgvServerErrorCode.BadMessageCode:
                                case ENgvServerErrorCode.RequestEntityTooLarge:
                                case ENgvServerErrorCode.NoReceiverForThisMachineTypeException:
                                case ENgvServerErrorCode.Conflict:
                                    {
                                        m_EventFifo.Extract();
                                        Trace.WriteLineIf(m_Traqueur.TraceError, new Stamp("<NgcEventPipe/>: Poste({0}) discarded: {1} answer is {2}", new object[] { ev.GetValue("Type"), m_TargetUrl, ngvEx.ErrorCode }));
                                        ev = m_EventFifo.ReadButDontExtract(0);
                                        break;
                                    }
                                default:
                                    Trace.WriteLineIf(m_Traqueur.TraceWarning, new Stamp("<NgcEventPipe/>: Poste({0}) refused by {1}: error is {2}", new object[] { ev.GetValue("Type"), m_TargetUrl, ngvEx.ErrorCode }));
                                    ev = null;
                                    break;
                            }
                        }
                        catch
                        {
                            // Any other failure keeps the event queued and ends the pass.
                            ev = null;
                        }
                    }
                    // A pass over a non-empty queue pushes the StillAlive deadline out again, even
                    // if the sends were refused.
                    if (this.NotifFactory != null)
                    {
                        _EndOfSilence = DateTimeOffset.Now + StillAliveWatchdogDelay;
                    }
                    // The local copy guards against Dispose clearing Callback, and an exception
                    // from the callback is traced without stopping the thread.
                    CallbackDelegate callback = this.Callback;
                    try
                    {
                        if (callback != null)
                        {
                            callback(this.Count);
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLineIf(m_Traqueur.TraceInfo, new Stamp("<NgcEventPipe/>: Exception in Callback: {0} - {1}", new Object[] { ex.GetType(), ex.Message }));
                    }
                }
                catch (Exception ex)
                {
                    // Keeps the worker alive through errors such as FIFO failures; the loop simply
                    // waits for the next wake-up.
                    Trace.WriteLineIf(m_Traqueur.TraceWarning, new Stamp("<NgcEventPipe/>: Tournee: {0}", new Object[] { ex }));
                }
            }
            // Le tourné vas s'arrêter (fermeture d'appli ?)
            m_Tournee = null;
            // The thread owns closing the signal; after Stopped, Poste and Clear no longer call
            // Set on it.
            m_Detente.Close();
            Trace.WriteLineIf(m_Traqueur.TraceWarning, new Stamp("<NgcEventPipe/>: Thread finished for {0}.", new Object[] { m_TargetUrl }));
        }


        #region " Proprietes "

        /// <summary>
        /// Returns -1 when no worker thread exists: depth 0, after Dispose, or once the thread has
        /// ended.
        /// </summary>
        public Int32 Count
        {
            get
            {
                Int32 result = -1;
                if (m_Tournee != null)
                {
                    result = m_EventFifo.Count;
                }
                return result;
            }
        }

        /// <summary>
        /// Keeps MyEventFactory.Creator matched to the factory's Creator, or null when the factory
        /// is cleared; a null factory also disables StillAlive.
        /// </summary>
        public INotifFactory NotifFactory
        {
            get
            {
                return _NotifFactory;
            }
            set
            {
                _NotifFactory = value;
                if (value != null)
                {
                    MyEventFactory.Creator = value.Creator;
                }
                else
                    MyEventFactory.Creator = null;
            }
        }

        /// <summary>
        /// Values under one second throw. A pending deadline is shifted by the change: a deadline
        /// 20 s away with a 30 s delay becomes 50 s away when the delay is set to 60 s. An overflow
        /// from the shift is swallowed and leaves the deadline unchanged.
        /// </summary>
        public TimeSpan StillAliveWatchdogDelay
        {
            get
            {
                lock (m_StillAliveWatchdogDelayLocker)
                    return _SilenceMaximum;
            }
            set
            {
                if (value >= new TimeSpan(0, 0, 1))
                {
                    lock (m_StillAliveWatchdogDelayLocker)
                    {
                        if (_EndOfSilence < DateTimeOffset.MaxValue)
                        {
                            try
                            {
                                _EndOfSilence += (value - _SilenceMaximum);
                            }
                            catch
                            {
                            }
                        }
                        _SilenceMaximum = value;
                    }
                }
                else
                {
                    throw new ArgumentOutOfRangeException("StillAlive watchdog timer cannot be so low");
                }
            }
        }

        // Access to Fifo's folder
        private String EventPipeFolder
        {
            // Reads MasterComponentName from the settings, then that component's DataFolder, and
            // uses its NgcEvents subfolder, creating it if absent. The result is cached only when
            // found; otherwise null is returned and the lookup runs again on the next access, with
            // any exception traced.
            get
            {
                if (_DataFolder == null)
                    try
                    {
                        String dataFolderApp = null;

                        using (NgvSettings settings = NgvSettings.GetSettings(false))
                        {
                            String masterComponent_Name = settings.GetValue("MasterComponentName");
                            if (!String.IsNullOrEmpty(masterComponent_Name))
                                dataFolderApp = settings.GetValue(masterComponent_Name, "DataFolder");
                        }

                        if (!String.IsNullOrEmpty(dataFolderApp))
                        {
                            _DataFolder = Path.Combine(Path.GetFullPath(dataFolderApp), "NgcEvents");
                            if (!Directory.Exists(_DataFolder))
                                Directory.CreateDirectory(_DataFolder);

                            Trace.WriteLineIf(m_Traqueur.TraceInfo, new Stamp("<NgcEventPipe/>: Pipe folder is {0}", new Object[] { _DataFolder }));
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLineIf(m_Traqueur.TraceError, new Stamp("<NgcEventPipe/>: Cannot initialize folder: {0}", new Object[] { ex }));
                    }

                return _DataFolder;
            }
        }

        /// <summary>
        /// Lazily creates a remoting proxy for the target URL and caches it until _Poste drops it
        /// after a failed send; a failed lookup returns null, which makes the next send fail.
        /// </summary>
        private INgcEventsListener Target
        {
            get
            {
                if (m_Target == null)
                {
                    try
                    {
                        m_Target = Activator.GetObject(typeof(INgcEventsListener), m_TargetUrl) as INgcEventsListener;
                    }
                    catch
                    {
                        m_Target = null;
                    }
                }
                return m_Target;
            }
        }

        #endregion

    }

    #region " NgcEventsException "

    /// <summary> Classe de base des exceptions 'NgcEvents'</summary>

    [Serializable]
    public class NgcEventsException : ApplicationException
    {
        public NgcEventsException(String message)
            : base(message)
        {
        }

        #region " Serialisation "

        /// <summary>
        /// Serialization constructor that lets the exception be rebuilt on the receiving side of a
        /// remoting or serialization boundary.
        /// </summary>
        public NgcEventsException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }

        public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
        {
            base.GetObjectData(info, context);
        }

        #endregion

    }

    #endregion

}
