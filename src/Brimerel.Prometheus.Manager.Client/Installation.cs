using System;
using Brimerel.Prometheus.Manager.Com;
using Microsoft.Win32;

namespace Brimerel.Prometheus.Manager.Client
{
    /// <summary>
    /// The kind of this installation.
    /// </summary>
    public static class Installation
    {
        /// <summary>
        /// Whether this is a client-only installation: the value InstallType of the product key is
        /// "Client"; a full installation otherwise.
        /// </summary>
        public static bool IsClient
        {
            get
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Constants.PrometheusBasePath))
                {
                    return key != null && "Client".Equals(key.GetValue("InstallType") as string, StringComparison.OrdinalIgnoreCase);
                }
            }
        }
    }
}
