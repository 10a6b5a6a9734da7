using Brimerel.Prometheus.Manager.Com;
using Microsoft.Win32;

namespace Brimerel.Prometheus.Manager.IP
{
    /// <summary>
    /// IPv4 settings of the service kept in the registry.
    /// </summary>
    public static class IpV4
    {
        /// <summary>
        /// The addresses the BOOTP server may hand out (see <see cref="IpV4AddressRanges"/>): the
        /// value BootpAddressRange of the product key, read afresh each time; null when there is none.
        /// Setting null removes the value.
        /// </summary>
        public static string RegistryAddressRangeString
        {
            get
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Constants.PrometheusBasePath))
                {
                    return key == null ? null : key.GetValue(ValueName) as string;
                }
            }
            set
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Constants.PrometheusBasePath))
                {
                    if (value == null)
                    {
                        key.DeleteValue(ValueName, false);
                    }
                    else
                    {
                        key.SetValue(ValueName, value, RegistryValueKind.String);
                    }
                }
            }
        }

        private const string ValueName = "BootpAddressRange";
    }
}
