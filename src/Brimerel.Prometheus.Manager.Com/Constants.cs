using System;
using System.Globalization;

namespace Brimerel.Prometheus.Manager.Com
{
    /// <summary>
    /// What the service shares with Xcalibur and its clients: the registry paths (HKLM-relative),
    /// the names of the instrument entries, the VirDev ProgID prefix and Foundation version written
    /// to them, and the ports. Static members; an instance only names this class's assembly in logs.
    /// </summary>
    public class Constants
    {
        /// <summary>
        /// The two device lists: Xcalibur's and the service's own (shadow) copy.
        /// </summary>
        public enum Path
        {
            XCaliburDevices,
            ShadowDevices,
        }

        /// <summary>
        /// The product key; the service's own values live here.
        /// </summary>
        public const string PrometheusBasePath = @"SOFTWARE\Brimerel\Prometheus";

        /// <summary>
        /// Xcalibur's device list: one subkey per instrument, named <see cref="ServerDisplayName(int)"/>.
        /// </summary>
        public const string XCaliburDevices = @"SOFTWARE\Brimerel\Xcalibur\Devices";

        /// <summary>
        /// The service's copy of the device list, same layout.
        /// </summary>
        public const string ShadowDevices = PrometheusBasePath + @"\Devices";

        /// <summary>
        /// The loopback port on which the service publishes itself to clients (.NET Remoting). It lies
        /// below 5008, the lowest block Dispatch assigns to instruments (5008..65527 in blocks of 10).
        /// </summary>
        public const int RemotingPort = 4999;

        /// <summary>
        /// ProgID prefix of the in-process Xcalibur driver; the out-of-process one adds "OP".
        /// </summary>
        private const string InProcVirDev = "Brimerel Exactive.Xcalibur2.x_";

        private const string ServerPrefix = "Brimerel Exactive";

        /// <summary>
        /// The key of a device list, or of one instrument in it when <paramref name="id"/> is not negative.
        /// </summary>
        public static string DevicePath(Path path, int id)
        {
            string root = path == Path.XCaliburDevices ? XCaliburDevices : ShadowDevices;
            return id < 0 ? root : root + "\\" + ServerDisplayName(id);
        }

        /// <summary>
        /// The prefix of every instrument entry's name.
        /// </summary>
        public static string ServerDisplayName()
        {
            return ServerPrefix;
        }

        /// <summary>
        /// The name of an instrument's registry entry: the prefix for id 1, else the prefix and the id.
        /// </summary>
        public static string ServerDisplayName(int id)
        {
            return id == 1 ? ServerPrefix : ServerPrefix + id.ToString(NumberFormatInfo.InvariantInfo);
        }

        /// <summary>
        /// The name users see: the model name, with the id in brackets from the second instrument on.
        /// </summary>
        public static string DisplayName(string instrumentTypeName, int id)
        {
            return id <= 1 ? instrumentTypeName : instrumentTypeName + " (" + id.ToString(NumberFormatInfo.InvariantInfo) + ")";
        }

        /// <summary>
        /// The ProgID prefix written as VirDev; setting it forces every instrument entry to be rewritten.
        /// </summary>
        public static string VirDev
        {
            get { return m_virDev; }
            set
            {
                m_virDev = value;
                m_virDevOverwrite = true;
            }
        }

        public static bool VirDevOverwrite
        {
            get { return m_virDevOverwrite; }
        }

        /// <summary>
        /// Adopt the prefix found in the registry, without forcing a rewrite.
        /// </summary>
        public static void SetVirDev(string prefix)
        {
            m_virDev = prefix;
        }

        /// <summary>
        /// The Foundation version ("major.minor") written for Xcalibur; by default that of the IO
        /// library. Setting it forces every instrument entry to be rewritten.
        /// </summary>
        public static string FoundationVersion
        {
            get { return m_foundationVersion; }
            set
            {
                m_foundationVersion = value;
                m_foundationVersionOverwrite = true;
            }
        }

        public static bool FoundationVersionOverwrite
        {
            get { return m_foundationVersionOverwrite; }
        }

        /// <summary>
        /// The UDP port of the urgent datagrams.
        /// </summary>
        public static int UrgentPort(int basePort)
        {
            return basePort;
        }

        /// <summary>
        /// The TCP port of the file requests.
        /// </summary>
        public static int RequestPort(int basePort)
        {
            return basePort + 1;
        }

        /// <summary>
        /// The TCP port of the control tree.
        /// </summary>
        public static int ControlPort(int basePort)
        {
            return basePort + 2;
        }

        /// <summary>
        /// The TCP port of the acquisition data.
        /// </summary>
        public static int DataPort(int basePort)
        {
            return basePort + 3;
        }

        private static string IoLibraryVersion()
        {
            Version version = IoWrapper.AssemblyHelper.IoAssemblyVersion;
            return version == null ? "" : version.ToString(2);
        }

        private static string m_virDev = InProcVirDev;
        private static bool m_virDevOverwrite;
        private static string m_foundationVersion = IoLibraryVersion();
        private static bool m_foundationVersionOverwrite;
    }
}
