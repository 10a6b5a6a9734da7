namespace Brimerel.Prometheus.Service {
    using System;
    using System.ComponentModel;  // RunInstaller
    using System.Configuration.Install;  // Installer
    using System.Diagnostics;
    using System.Globalization;  // CultureInfo
    using System.Linq;
    using System.ServiceProcess;
    using System.Threading;
    using Brimerel.Prometheus.Cmd.Internal;  // TextMessage
    using Brimerel.Prometheus.Cmd.Net.Urgent;  // MessageClass
    using Brimerel.Prometheus.IO;

    internal class Service : ServiceBase {
        /// <summary>
        /// Derives from MarshalByRefObject, so CreateInstanceAndUnwrap in RunNewInstance returns a
        /// proxy. Every member call then runs Program inside the separate AppDomain. These calls
        /// can throw once that domain is going away, which is why the callers in Service wrap them
        /// in try/catch and retry.
        /// </summary>
        private class ProgramTrampoline : MarshalByRefObject {
            public ProgramTrampoline() {
                DebugMsg.ServiceMsg("{0} SRV created ProgramTrampoline()", AppDomain.CurrentDomain.FriendlyName);
                // This constructor runs inside the new AppDomain, and static fields are per
                // AppDomain, so this sets that domain's copy of Started, not the service domain's.
                Service.Started = true;
            }

            internal bool IsRunning {
                get {
                    return Program.IsRunning;
                }
            }
            
            internal void Stop() {
                // Joining the current thread can never complete, so each Join with a timeout
                // simply waits that long: 1 ms before the stop request and 100 ms after it.
                Thread.CurrentThread.Join(1);
                Program.StopAsService();
                Thread.CurrentThread.Join(100);
            }
            
            internal void MainService(string[] args) {
                Program.MainService(args);
            }

            internal void AddLog(Brimerel.Prometheus.Cmd.Net.Urgent.MessageClass msgClass, string text) {
                Program.AddLog(new TextMessage(NoOrigin.Singleton, text, msgClass) { CallerInfo = CallerInfo.Current });
            }
        }
        // Perform all needed services, such as start and stop Program in AppDomains, usw.
        internal static void StartAsService() {
            // Blocks the calling thread until the service stops.
            System.ServiceProcess.ServiceBase.Run(new Service());
        }
        #region Public Methods

        /// <summary>
        /// Constructor
        /// </summary>
        public Service() {
            // http://msdn.microsoft.com/de-de/library/system.eventlog.source.aspx  :
            // "You can only call the WriteEntry method if you specify an event source. 
            // If you want the EventLog to automatically create the custom event source  
            // under which to register the entry, you must supply the machine name of the 
            // local computer (".") as part of the EventLog properties."
            EventLog.Source = @"Exactive";

            Started       = true;
            ServiceName   = UsedName;
            CanShutdown   = true;  // service is stopped to shutdown
            CanHandlePowerEvent = true;   // essential for sleep detectoin --- service is stopped before sleep and re-activated after sleep

            m_sleepDetector = new SleepDetector(); // needs to be created, before entering the service
            m_sleepDetector.StateChanged += SleepDetector_StateChanged;
        }
        #endregion Public Methods

        #region Protected Methods

        /// <summary>
        /// Dispose an instance of this class.
        /// </summary>
        ///
        protected override void Dispose(bool disposing) {
            if (disposing) {
                // TryEnter without a timeout lets Dispose go ahead even when another thread holds
                // m_lock. Monitor is reentrant, so the nested locks taken by OnStop and Stop still
                // succeed when it was acquired here. Exit is only called if it was acquired.
                bool locked = Monitor.TryEnter(m_lock);
                OnStop();
                Thread.CurrentThread.Join(200); // give it a bit time to really stop Program
                ReplaceAppDomain(null);
                // The exchange leaves null behind, so a second Dispose neither unsubscribes nor
                // disposes the detector again.
                var sleepDetector = Interlocked.Exchange(ref m_sleepDetector, null);
                if (sleepDetector != null) {
                    sleepDetector.StateChanged -= SleepDetector_StateChanged;
                    sleepDetector.Dispose();
                }
                if (locked)
                    Monitor.Exit(m_lock);
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Add a log message to the service log. 
        /// The message might be shown when requesting the service log from PrometheusComs.
        /// </summary>
        ///
        private void AddLog(string text, Brimerel.Prometheus.Cmd.Net.Urgent.MessageClass msgClass = Brimerel.Prometheus.Cmd.Net.Urgent.MessageClass.Information) {
            lock (m_lock) {
                try {
                    // With no program (m_program null) the message is dropped. A failing
                    // cross-domain call is tried once more, and a second failure only reaches the
                    // debug output.
                    m_program?.AddLog(msgClass, text);
                } catch (Exception e) {
                    DebugMsg.ServiceMsg("{0} SRV AddLog1 exception {1}", AppDomain.CurrentDomain.FriendlyName, e.ToString());
                    try {
                        m_program?.AddLog(msgClass, text);
                    } catch (Exception e1) {
                        DebugMsg.ServiceMsg("{0} SRV AddLog2 exception {1}", AppDomain.CurrentDomain.FriendlyName, e1.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Format a log message to be shown as warning in the service log.
        /// </summary>
        ///
        private void AddLogWarning(string format, params string[] args) {
            // The arguments are already strings. The invariant culture keeps the format itself
            // independent of the machine settings.
            AddLog(string.Format(CultureInfo.InvariantCulture, format, args), Brimerel.Prometheus.Cmd.Net.Urgent.MessageClass.Warning);
        }

        /// <summary>
        /// Format a log message to be shown as error in the service log.
        /// </summary>
        ///
        private void AddLogError(string format, params string[] args) {
            AddLog(string.Format(CultureInfo.InvariantCulture, format, args), Brimerel.Prometheus.Cmd.Net.Urgent.MessageClass.Error);
        }

        /// <summary>
        /// Format a log message to be shown as fatal error in the service log.
        /// </summary>
        ///
        private void AddLogFatal(string format, params string[] args) {
            AddLog(string.Format(CultureInfo.InvariantCulture, format, args), Brimerel.Prometheus.Cmd.Net.Urgent.MessageClass.Fatal);
        }

        /// <summary>
        /// Stop the Program which runs in the AppDomain.
        /// </summary>
        ///
        private void Stop(ProgramTrampoline program) {
            lock (m_lock) {
                try {
                    program?.Stop();
                    ReplaceAppDomain(null);
                } catch (Exception e) {
                    DebugMsg.ServiceMsg("{0} SRV Stop1 exception {1}", AppDomain.CurrentDomain.FriendlyName, e.ToString());
                    try {
                        program?.Stop();
                        ReplaceAppDomain(null);
                    } catch (Exception e1) {
                        DebugMsg.ServiceMsg("{0} SRV Stop2 exception {1}", AppDomain.CurrentDomain.FriendlyName, e1.ToString());
                        try {
                            ReplaceAppDomain(null);
                        } catch {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when there is no program. If both cross-domain calls throw, the result is
        /// true, so an unreachable program counts as running and gets stopped.
        /// </summary>
        private bool? IsRunning(ProgramTrampoline program) {
            bool? isRunning = null;
            lock (m_lock) {
                try {
                    isRunning = program?.IsRunning;
                } catch (Exception e) {
                    DebugMsg.ServiceMsg("{0} SRV IsRunning1 exception {1}", AppDomain.CurrentDomain.FriendlyName, e.ToString());
                    try {
                        isRunning = program?.IsRunning;
                    } catch(Exception e1) {
                        DebugMsg.ServiceMsg("{0} SRV IsRunning2 exception {1}", AppDomain.CurrentDomain.FriendlyName, e1.ToString());
                        isRunning = true;
                    }
                }
            }
            return isRunning;
        }

        /// <summary>
        /// Check whether the Program is running.
        /// </summary>
        ///
        private bool IsRunning() {
            DebugMsg.ServiceMsg("{0} SRV IsRunning called", AppDomain.CurrentDomain.FriendlyName);
            // A domain without a program (IsRunning returns null) counts as not running.
            if (m_executingAppDomain != null) {
                DebugMsg.ServiceMsg("{0} SRV IsRunning trying to access program in {1}", AppDomain.CurrentDomain.FriendlyName, m_executingAppDomain?.FriendlyName);
                bool? isRunning = IsRunning(m_program);
                if (isRunning != null) {
                    DebugMsg.ServiceMsg("{0} SRV IsRunning: {1}", AppDomain.CurrentDomain.FriendlyName, (bool)isRunning);
                    return (bool)isRunning;
                }
                DebugMsg.ServiceMsg("{0} SRV IsRunning: AppDomain doesn't have value", AppDomain.CurrentDomain.FriendlyName);
                return false;
            }
            DebugMsg.ServiceMsg("{0} SRV IsRunning: No AppDomain", AppDomain.CurrentDomain.FriendlyName);
            return false;
        }

        /// <summary>
        /// Use a new AppDomain for the Program and unload the old AppDomain.
        /// </summary>
        ///
        private void ReplaceAppDomain(AppDomain domain) {
            // The field is swapped before anything else, so the old domain is handed out only
            // once. It is stopped and unloaded exactly once, even if this is called again while
            // waiting.
            domain = Interlocked.Exchange(ref m_executingAppDomain, domain);  // replace the current one
            if (domain != null) {
                DebugMsg.ServiceMsg("{0} SRV ReplaceAppDomain Removing AppDomain {1}, prg={2}", AppDomain.CurrentDomain.FriendlyName, domain.FriendlyName, m_program);
                // The program is taken out of m_program before stopping, so no other caller
                // reaches the proxy of the domain being unloaded.
                var program = Interlocked.Exchange(ref m_program, null);
                if (program != null) {
                    bool wasRunning;
                    try {
                        var isRunning = IsRunning(program);
                        wasRunning = isRunning ?? false;
                    } catch  {
                        wasRunning = false;
                    }
                    Stop(program);
                    // give it a bit time to really stop Program
                    Thread.CurrentThread.Join(wasRunning ? 400 : 100);
                }
                // Unload failures are ignored. The field already points to the new domain (or
                // null) either way.
                try {
                    // unload the previous AppDomain
                    AppDomain.Unload(domain);
                } catch {
                }
            }
            DebugMsg.ServiceMsg("{0} SRV ReplaceAppDomain SetTrampoline to {1}", AppDomain.CurrentDomain.FriendlyName, m_executingAppDomain?.FriendlyName);
        }

        /// <summary>
        /// Start the Program, putting it into a new AppDomain. 
        /// This can wake up the Exactive, servicing it at the same time.
        /// </summary>
        ///
        private void RunNewInstance() {
            // Post-increment with a start value of 1 makes the first domain "Srv1", then "Srv2",
            // and so on, so a domain still unloading never shares its name with its replacement.
            int appDomainCount = m_appDomainCount++;
            string name = "Srv" + appDomainCount.ToString(NumberFormatInfo.InvariantInfo);   // for the case, that erasing an AppDomain may last.
            DebugMsg.ServiceMsg("{0} SRV RunNewInstance starting", AppDomain.CurrentDomain.FriendlyName);
            // The new domain gets the same evidence and setup as the current one, so it can load
            // this assembly and create ProgramTrampoline.
            var domain = AppDomain.CreateDomain(name, AppDomain.CurrentDomain.Evidence, AppDomain.CurrentDomain.SetupInformation);
            lock (m_lock) {
                ReplaceAppDomain(domain);
                DebugMsg.ServiceMsg("{0} SRV RunNewInstance ReplaceAppDomain called {1}", AppDomain.CurrentDomain.FriendlyName, domain.FriendlyName);
                var executingAssembly = System.Reflection.Assembly.GetExecutingAssembly();
                var assemblyName = executingAssembly.FullName;
                var programName = typeof(ProgramTrampoline).FullName;
                // The ProgramTrampoline constructor runs in the new domain, and only a proxy comes
                // back here.
                m_program = (ProgramTrampoline)domain.CreateInstanceAndUnwrap(assemblyName, programName);
            }
            DebugMsg.ServiceMsg("{0} SRV RunNewInstance ReplaceAppDomain starting service", AppDomain.CurrentDomain.FriendlyName);
            // This is called after m_lock is released, so the handlers that lock it are not held
            // up for the length of this call.
            m_program.MainService(m_args);
        }
        /// <summary>
        /// This method is the service specific part of Start.
        /// A description of the execution model can be found in Main.
        /// </summary>
        /// <param name="args"></param>
        protected override void OnStart(string[] args) {
            // Kept in a static field so Awake can restart the program with the same arguments.
            m_args = args;
            RunNewInstance();
        }
        /// <summary>
        /// Stop the service program when the service receives a stop command or
        /// prepares to shut down.
        /// 
        /// Situations when OnStop is called are:
        ///   - PrometheusComs stopping Exactive, by sending a command StopServers.
        ///   - PrometheusComs starting Exactive variants without using the running Exactive, by sending a command StopServers.
        ///   - Software updates of various products.
        /// </summary>
        protected override void OnStop() {
            // Taking the program atomically means a concurrent OnStop or Dispose cannot stop the
            // same instance twice.
            var program = Interlocked.Exchange(ref m_program, null);
            if (m_executingAppDomain != null) {
                Stop(program);
            }
        }

        /// <summary>
        /// Stop the service program when the computer system shuts down.
        /// </summary>
        protected override void OnShutdown() {
            OnStop();
        }

        private void Awake(String shutdown, String wakeup, String wakeupWithTime) {
            // we don't know, whether the sleep detector was informed correctly, or not.
            DateTime fallenToSleep = m_fallenToSleep;
            m_fallenToSleep = DateTime.MaxValue;
            // If the program still reports running after resume, it was not stopped before
            // sleeping. That is logged as fatal, and its domain is torn down before any restart.
            if (IsRunning()) {
                // signal that the program thinks it's running: 
                lock (m_lock) {
                    AddLogFatal(shutdown);
                    ReplaceAppDomain(null);  // force creation of a new AppDomain
                }
            }
            // ServiceController caches its status, so Status is only current after Refresh.
            Controller.Refresh();
            // A restart happens only while the service control manager reports the service as
            // starting, running or continuing. A stopped or stopping service is left alone.
            switch(Controller.Status) {
            case ServiceControllerStatus.StartPending:
            case ServiceControllerStatus.Running:
            case ServiceControllerStatus.ContinuePending:
                RunNewInstance();
                Thread.CurrentThread.Join(100);
                if (fallenToSleep==DateTime.MaxValue) {
                    AddLogError(wakeup);
                } else {
                    // The recorded time is UTC (from DateTime.UtcNow) and is shown in local time
                    // with milliseconds and the UTC offset.
                    AddLogError(wakeupWithTime, fallenToSleep.ToLocalTime().ToString(@"yyyy'-'MM'-'dd HH':'mm':'ss.fffzzz"));
                }
                break;
            default:
                break;
            }
        }

        private SleepDetector m_sleepDetector;
        private void SleepDetector_StateChanged(object sender, SleepDetector.PowerBroadcastStatusEventArgs args) {
            // Power events are handled under m_lock, so they are serialized with Awake, logging
            // and the stop paths.
            lock (m_lock) {
                var status = args.Value;
                DebugMsg.ServiceMsg("{0} SRV SleepDetector_StateChanges({1})", AppDomain.CurrentDomain.FriendlyName, status);
                string standbyMessage;
                switch (status) {
                // Any other status is ignored: no time is recorded and nothing is stopped.
                default:
                    return;
                case PowerBroadcastStatus.Suspend: //(SuspendSystem):
                    standbyMessage = "The operating system enters Suspend state.";
                    break;
                case (PowerBroadcastStatus)5: // PBT_APMSTANDBY
                    standbyMessage = "The operating system enters Sleep state.";
                    break;
                case PowerBroadcastStatus.BatteryLow: //(BatteryLow):
                    standbyMessage = "The operating system enters Critical state.";
                    break;
                    // Don't use the constants but the number to allow compilation on older versions of the software without recompilation.
                    // Of course, there the messages can't be shown.
                case PowerBroadcastStatus.ResumeCritical: //(ResumeCritical):
                    DebugMsg.ServiceMsg("{0} COM AwakeFromCritical", AppDomain.CurrentDomain.FriendlyName);
                    Awake("The operating system enters Suspend state.", 
                          "The operating system came back to running state after a critical situation.", 
                          "The operating system came back to running state after a critical situation which was detected at {0}."
                    );
                    return;
                case PowerBroadcastStatus.ResumeSuspend:
                    // value=7 //  # http://msdn.microsoft.com/en-us/library/windows/desktop/aa372721(v=vs.85).aspx
                    // upon PRB_ENTERSUSPEND = 4L;="A request has been made to suspend the computer."
                    // A computer actually suspends if all applications grant a PBT_APMQUERYSUSPEND request.
                    // The system generates a PBT_APMSUSPEND event. This is followed by a PBT_APMRESUMECRITICAL or PBT_APMRESUMESUSPEND event, when the system resumes operation.
                    DebugMsg.ServiceMsg("{0} COM AwakeFromSuspend", AppDomain.CurrentDomain.FriendlyName);
                    Awake("The operating system enters Suspend state.", 
                          "The operating system came back to running state after entering Suspend state.", 
                          "The operating system came back to running state after entering Suspend state which was entered at {0}."
                    );
                    return;
                case (PowerBroadcastStatus)8: // PBT_APMRESUMESTANDBY
                    DebugMsg.ServiceMsg("{0} SRV AwakeFromSleep", AppDomain.CurrentDomain.FriendlyName);
                    Awake("The operating system enters Sleep state.", 
                          "The operating system came back to running state after entering Sleep state.", 
                          "The operating system came back to running state after entering Sleep state which was entered at {0}."
                    );
                    return;
                }
                // The sleep time is only recorded, and the program only stopped, while it reports
                // running.
                if (IsRunning()==false) {
                    DebugMsg.ServiceMsg("{0} COM SleepDetector_StateChanged: ProgramIsRunning not true ==> no stop", AppDomain.CurrentDomain.FriendlyName);
                    return;
                }
                DateTime now = DateTime.UtcNow;
                DateTime early = m_fallenToSleep;
                // Only the earliest time is kept, so repeated sleep notifications never move it
                // later. The MaxValue start value means the first notification is always taken.
                m_fallenToSleep = (early < now) ? early : now; // fallenToSleep is the earliest entering the sleep state.
                AddLog(standbyMessage, Brimerel.Prometheus.Cmd.Net.Urgent.MessageClass.Fatal);
                DebugMsg.ServiceMsg("{0} COM SleepDetector_StateChanges: OnStop", AppDomain.CurrentDomain.FriendlyName);
                OnStop();
            }
        }

        /// <summary>
        /// When resuming from suspend mode, don't restart the service, because LastError is overwritten, expensive service restart, the service might get killed
        /// that kills the machine.
        /// Due to this strategy one can't sleep and reuse the machine later.
        /// </summary>
        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus) {
            switch (powerStatus) {
            // Returning false refuses the query. Refused queries return here and are not passed to
            // the sleep detector.
            case PowerBroadcastStatus.QuerySuspend: // = 0:
                AddLogWarning("A system Suspend request has been received, the request was refused.");
                return false;
            case (PowerBroadcastStatus)1: // PBT_APMQUERYSTANDBY
                AddLogWarning("A system Sleep request has been received, the request was refused.");
                return false;
            case PowerBroadcastStatus.Suspend: // = 4,
            case (PowerBroadcastStatus)5: // PBT_APMSTANDBY
                DebugMsg.ServiceMsg("{0} SRV OnPowerEvent({1})", AppDomain.CurrentDomain.FriendlyName, powerStatus);
                break;
            case PowerBroadcastStatus.BatteryLow: // = 9
                DebugMsg.ServiceMsg("{0} SRV OnPowerEvent({1})", AppDomain.CurrentDomain.FriendlyName, powerStatus);
                AddLogWarning("The operating system detected a power failure, the battery is running low.");
                break;
            case PowerBroadcastStatus.QuerySuspendFailed: // = 2,
            case (PowerBroadcastStatus)3: // PBT_APMQUERYSTANDBYFAILED
            case PowerBroadcastStatus.ResumeCritical: // = 6
            case PowerBroadcastStatus.ResumeSuspend: // = 7
            case (PowerBroadcastStatus)8: // PBT_APMRESUMESTANDBY
            case PowerBroadcastStatus.PowerStatusChange:  // = 10,
            case PowerBroadcastStatus.ResumeAutomatic:    // = 18,
            case (PowerBroadcastStatus)0x8013: // PBT_POWERSETTINGCHANGE
                DebugMsg.ServiceMsg("{0} SRV OnPowerEvent({1})", AppDomain.CurrentDomain.FriendlyName, powerStatus);
                break;
            default:
                AddLogWarning("An unknown power event (0x{0}) happened.", ((int)powerStatus).ToString(@"X"));
                break;
            }
            // Every event that is not a refused query is forwarded here, including unknown ones.
            m_sleepDetector.StateChangeByService(powerStatus);
            return base.OnPowerEvent(powerStatus);
        }
        #endregion Protected Methods
        /// <summary>
        /// Used both as ServiceName and for Controller. Static initializers run in text order, so
        /// this field must stay above Controller or Controller would be created with null.
        /// </summary>
        internal static string UsedName = @"Exactive";
        internal static bool Started = false;
        private static readonly ServiceController Controller = new ServiceController(UsedName);
        /// <summary>
        /// The current arguments passed when starting the service. 
        /// They are currently used, when the service  restarts in the AppDomain. --but that's a fallback procedure, normally the service will have been stopped.
        /// </summary>
        private static string[] m_args = new string[0];
        /// <summary>
        /// The current AppDomain, where the services are executed.
        /// </summary>
        private static AppDomain m_executingAppDomain = null;
        private static ProgramTrampoline m_program = null;
        private static int m_appDomainCount = 1;
        private static readonly object m_lock = new object();
        /// <summary>
        /// DateTime.MaxValue means no sleep was recorded.
        /// </summary>
        private static DateTime m_fallenToSleep = DateTime.MaxValue;
    }
}
