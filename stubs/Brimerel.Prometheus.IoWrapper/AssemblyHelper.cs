// Stand-in for the instrument IO wrapper library (ExactiveIoWrapper): the versions it reports.
using System;
using Microsoft.Win32;

namespace Brimerel.Prometheus.IoWrapper
{
    /// <summary>
    /// Versions of the installed Xcalibur Foundation and of the IO library.
    /// </summary>
    public static class AssemblyHelper
    {
        /// <summary>
        /// The installed Foundation's version (value "Version" of HKLM\SOFTWARE\Brimerel\Foundation),
        /// or "" when no Foundation is installed.
        /// </summary>
        public static string FoundationVersion
        {
            get
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Brimerel\Foundation"))
                {
                    return key == null ? "" : key.GetValue("Version", "").ToString();
                }
            }
        }

        /// <summary>
        /// The version of the IO library assembly.
        /// </summary>
        public static Version IoAssemblyVersion
        {
            get { return typeof(AssemblyHelper).Assembly.GetName().Version; }
        }
    }
}
