namespace Brimerel.Prometheus.Service {
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;  // RunInstaller
    using System.Configuration.Install;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;  // Assembly
    using System.ServiceProcess;  // ServiceBase
    using System.Threading;
    using Brimerel.Prometheus.Security;

    /// <summary>
    /// Service installer
    /// When setting in Service() CanPauseAndContinue to true and calling net pause and net continue 
    /// #RunInstaller(true) must be set because otherwise only the default operation would be available, 
    /// namely Start and Stop. 
    /// </summary>
    [RunInstaller(true)]
    public class PrometheusServiceInstaller : Installer {
        private readonly ServiceProcessInstaller m_serviceProcessInstaller;
        private readonly ServiceInstaller        m_serviceInstaller;
        readonly Dictionary<string, int>         m_states;

        /// <summary>
        /// C'tor
        /// </summary>
        public PrometheusServiceInstaller() {
            m_serviceProcessInstaller = new ServiceProcessInstaller();
            m_serviceInstaller = new ServiceInstaller();
            m_states = new Dictionary<string, int>();
            try {
                String account = AccountName.Exactive;
                // check validity, 
                Brimerel.Prometheus.Security.Identifier.Get(account);
                // The account type is assigned and tested in one step. Only a User account needs a
                // name and password.
                if ((m_serviceProcessInstaller.Account = AccountName.GetAccountType(account))==ServiceAccount.User) {
                    m_serviceProcessInstaller.Username = account;
                    m_serviceProcessInstaller.Password = AccountName.ExactivePassword;
                }
            }
            catch {
                m_serviceProcessInstaller.Account = ServiceAccount.LocalService;
            }
            // Set the ServiceInstaller object.
            m_serviceInstaller.Description = @"Communication service of the Exactive Series";
            foreach (var attribute in GetType().Assembly.GetCustomAttributes(false))
            {
                // If the assembly has a description, it replaces the default text; the suffix
                // below is appended in either case.
                if (attribute is System.Reflection.AssemblyDescriptionAttribute descriptionAttribute)
                {
                    m_serviceInstaller.Description = descriptionAttribute.Description;
                }
            };
            m_serviceInstaller.Description += " " + @"by Example Instruments GmbH";
            m_serviceInstaller.DisplayName = @"Brimerel Exactive Series";
            m_serviceInstaller.ServiceName = @"Exactive";
            m_serviceInstaller.StartType = ServiceStartMode.Automatic;

            Installers.AddRange(new Installer[]{m_serviceProcessInstaller, m_serviceInstaller});
        }

        private Process[] GetRunningServicePrograms() {
            try {
                var executingAssembly = Assembly.GetExecutingAssembly();
                var thisProcess = Process.GetCurrentProcess();
                Process[] serviceProcesses = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executingAssembly.Location));

                if (serviceProcesses != null) {
                    var processes = new List<Process>(serviceProcesses);

                    // Processes with this assembly's file name are matched. The current process is
                    // excluded so it does not wait on itself.
                    processes.RemoveAll(p => p.Id == thisProcess.Id);
                    try {
                        // the GUI doesn't allow installing the Exactive from another session (e.g., via RemoteDesktop to the machine), 
                        // I don't want to find out, whether a session 0 instance is running.
                        processes.RemoveAll(p => p.SessionId != 0);   // don't consider services in other sessions
                    } catch {
                    }
                    return processes.ToArray();
                }
            }
            catch {
                // avoid crashing
            }
            // Any failure yields an empty list, which skips the wait in OnAfterUninstall.
            return new Process[]{};
        }

        ///
        /// After the uninstall, try to eliminate silly error messages saying "Error 1001: uninstall blubb"
        ///
        protected override void OnAfterUninstall(System.Collections.IDictionary savedState) {
            base.OnAfterUninstall(savedState);
            try {
                Process[]  serviceProcesses = GetRunningServicePrograms();
                if (serviceProcesses.Length>0) {
                    DateTime timeout = DateTime.Now.AddSeconds(30);
                    Console.WriteLine(@"Waiting for the service to have gone...");
                    Process[] running;
                    // The loop polls every 500 ms for up to 30 s. It stops as soon as fewer
                    // processes remain than at the start, not only when none remain.
                    do {
                        Thread.Sleep(500);
                        running = GetRunningServicePrograms();
                    } while ((DateTime.Now < timeout) && (running.Length>=serviceProcesses.Length));
                }
            } catch { // still let uninstall continue
                Thread.Sleep(1500);
            }
            // This pause always runs, so the total is 3 s after an exception.
            Thread.Sleep(1500);
        }
    }
}
