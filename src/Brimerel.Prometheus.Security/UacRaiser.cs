using System;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using System.Text.RegularExpressions;

namespace Brimerel.Prometheus.Security
{
    /// <summary>
    /// Makes sure installing jobs run with administrator rights.
    /// </summary>
    public sealed class UacRaiser
    {
        /// <summary>
        /// The process to start again with administrator rights when they are missing.
        /// </summary>
        public static Process RestartInformation { get; set; }

        public static UacRaiser Singleton
        {
            get { return m_singleton; }
        }

        /// <summary>
        /// Whether the process has administrator rights. Without them it starts the process again
        /// with the same arguments, asking for the rights (UAC), and this one should end.
        /// </summary>
        public bool RequireUserInstallation()
        {
            if (new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
            {
                return true;
            }
            Process process = RestartInformation;
            if (process != null)
            {
                try
                {
                    string arguments = string.Join(" ", Environment.GetCommandLineArgs().Skip(1).Select(a => "\"" + Regex.Replace(Regex.Replace(a, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1") + "\""));
                    ProcessStartInfo info = new ProcessStartInfo(process.MainModule.FileName, arguments);
                    info.UseShellExecute = true;
                    info.Verb = "runas";
                    Process.Start(info);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Cannot restart with administrator rights: " + e.Message);
                }
            }
            return false;
        }

        private static readonly UacRaiser m_singleton = new UacRaiser();
    }
}
