/*
 * Collects the ports held by configured instruments: it walks the subkeys of both device lists
 * under HKLM, keeps those named like an instrument, and reads each one's base port through
 * RegistryInstrumentSettings.
 */
using System;
using System.Collections.Generic;
using Brimerel.Prometheus.Manager.Com;
using Microsoft.Win32;

namespace Brimerel.Prometheus.Manager.Client
{
    /// <summary>
    /// Questions about the configured instruments as a whole.
    /// </summary>
    public static class InstrumentConfigurationControl
    {
        /// <summary>
        /// The ports taken by configured instruments: the block BasePort..BasePort+9 of every
        /// instrument entry in either device list.
        /// </summary>
        public static List<int> GetServerPortList()
        {
            List<int> ports = new List<int>();
            foreach (Constants.Path path in new[] { Constants.Path.ShadowDevices, Constants.Path.XCaliburDevices })
            {
                string root = Constants.DevicePath(path, -1);
                using (RegistryKey devices = Registry.LocalMachine.OpenSubKey(root))
                {
                    // A device list with no registry key is skipped, so a machine with neither
                    // list gives an empty list.
                    if (devices == null)
                    {
                        continue;
                    }
                    foreach (string name in devices.GetSubKeyNames())
                    {
                        // Only subkeys whose name starts with the server display name, in any
                        // case, count as instruments.
                        if (!name.StartsWith(Constants.ServerDisplayName(), StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        using (RegistryKey settings = devices.OpenSubKey(name + "\\Settings"))
                        {
                            int basePort = settings == null ? 0 : new RegistryInstrumentSettings(0, settings, true).BasePort;
                            // A missing Settings key or a base port of 0 or less adds nothing. A
                            // base port of 5000 adds 5000 to 5009.
                            for (int i = 0; basePort > 0 && i < 10; i++)
                            {
                                ports.Add(basePort + i);
                            }
                        }
                    }
                }
            }
            // Overlapping blocks from two entries are not merged, so the list can hold duplicates.
            return ports;
        }
    }
}
