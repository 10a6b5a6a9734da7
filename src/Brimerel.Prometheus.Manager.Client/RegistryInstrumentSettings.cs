using System.Net;
using Brimerel.Prometheus.Manager.Com;
using Microsoft.Win32;

namespace Brimerel.Prometheus.Manager.Client
{
    /// <summary>
    /// The settings of one instrument as the registry keeps them, in the "Settings" subkey of its entry
    /// in both device lists (<see cref="Constants.Path"/>). Values: BasePort and MaxAuditRecordLength
    /// (DWORD), MacAddress (QWORD), InstrumentPath, LogPath, PublicName, Properties,
    /// NetworkAddress (dotted) and LastKnownInstrumentInitialization (strings). A missing value
    /// reads as 0 or null; a null is written by deleting the value.
    /// </summary>
    public class RegistryInstrumentSettings : IInstrumentSettings
    {
        /// <summary>
        /// Read instrument <paramref name="id"/>'s settings: with <paramref name="shadowFirst"/> from
        /// the service's copy, or from Xcalibur's when that is missing; else from Xcalibur's only.
        /// </summary>
        public RegistryInstrumentSettings(int id, bool shadowFirst)
        {
            foreach (Constants.Path path in shadowFirst
                ? new[] { Constants.Path.ShadowDevices, Constants.Path.XCaliburDevices }
                : new[] { Constants.Path.XCaliburDevices })
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SettingsPath(path, id)))
                {
                    if (key != null)
                    {
                        Read(key);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Read instrument <paramref name="id"/>'s settings from its open Settings key; the flag only
        /// chooses the key in the other constructor.
        /// </summary>
        public RegistryInstrumentSettings(int id, RegistryKey key, bool shadowFirst)
        {
            Read(key);
        }

        public bool Initialized { get; private set; }

        public int BasePort { get; set; }

        public string InstrumentPath { get; set; }

        public string LogPath { get; set; }

        public int MaxAuditRecordLength { get; set; }

        public string PublicName { get; set; }

        public string Properties { get; set; }

        public long MacAddress { get; set; }

        public IPAddress NetworkAddress { get; set; }

        public string LastKnownInstrumentInitialization { get; set; }

        /// <summary>
        /// Write the settings as instrument <paramref name="id"/>'s, into both device lists.
        /// </summary>
        public void WriteTo(int id)
        {
            foreach (Constants.Path path in new[] { Constants.Path.ShadowDevices, Constants.Path.XCaliburDevices })
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SettingsPath(path, id)))
                {
                    key.SetValue("BasePort", BasePort, RegistryValueKind.DWord);
                    key.SetValue("MaxAuditRecordLength", MaxAuditRecordLength, RegistryValueKind.DWord);
                    key.SetValue("MacAddress", MacAddress, RegistryValueKind.QWord);
                    Write(key, "InstrumentPath", InstrumentPath);
                    Write(key, "LogPath", LogPath);
                    Write(key, "PublicName", PublicName);
                    Write(key, "Properties", Properties);
                    Write(key, "NetworkAddress", NetworkAddress == null ? null : NetworkAddress.ToString());
                    Write(key, "LastKnownInstrumentInitialization", LastKnownInstrumentInitialization);
                }
            }
        }

        private static string SettingsPath(Constants.Path path, int id)
        {
            return Constants.DevicePath(path, id) + "\\Settings";
        }

        private void Read(RegistryKey key)
        {
            Initialized = true;
            BasePort = (int)ReadNumber(key, "BasePort");
            MaxAuditRecordLength = (int)ReadNumber(key, "MaxAuditRecordLength");
            MacAddress = ReadNumber(key, "MacAddress");
            InstrumentPath = key.GetValue("InstrumentPath") as string;
            LogPath = key.GetValue("LogPath") as string;
            PublicName = key.GetValue("PublicName") as string;
            Properties = key.GetValue("Properties") as string;
            LastKnownInstrumentInitialization = key.GetValue("LastKnownInstrumentInitialization") as string;
            IPAddress address;
            NetworkAddress = IPAddress.TryParse(key.GetValue("NetworkAddress") as string ?? "", out address) ? address : null;
        }

        private static long ReadNumber(RegistryKey key, string name)
        {
            object value = key.GetValue(name);
            return value is int ? (int)value : value is long ? (long)value : 0;
        }

        private static void Write(RegistryKey key, string name, string value)
        {
            if (value == null)
            {
                key.DeleteValue(name, false);
            }
            else
            {
                key.SetValue(name, value, RegistryValueKind.String);
            }
        }
    }
}
