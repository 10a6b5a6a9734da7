using System;
using System.Net;

namespace Brimerel.Prometheus.Manager.Client
{
    /// <summary>
    /// Settings of one instrument as clients send and receive them.
    /// </summary>
    [Serializable]
    public class InstrumentSettings : IInstrumentSettings
    {
        public InstrumentSettings()
        {
        }

        /// <summary>
        /// A copy of <paramref name="source"/>.
        /// </summary>
        public InstrumentSettings(IInstrumentSettings source)
        {
            Initialized = source.Initialized;
            BasePort = source.BasePort;
            LogPath = source.LogPath;
            InstrumentPath = source.InstrumentPath;
            MacAddress = source.MacAddress;
            NetworkAddress = source.NetworkAddress;
            MaxAuditRecordLength = source.MaxAuditRecordLength;
            PublicName = source.PublicName;
            Properties = source.Properties;
        }

        public bool Initialized { get; set; }

        public int BasePort { get; set; }

        public string LogPath { get; set; }

        public string InstrumentPath { get; set; }

        public long MacAddress { get; set; }

        /// <summary>
        /// The instrument's address, kept as its bytes so that any address instance can be sent.
        /// </summary>
        public IPAddress NetworkAddress
        {
            get { return m_networkAddress == null ? null : new IPAddress(m_networkAddress); }
            set { m_networkAddress = value == null ? null : value.GetAddressBytes(); }
        }

        public int MaxAuditRecordLength { get; set; }

        public string PublicName { get; set; }

        public string Properties { get; set; }

        private byte[] m_networkAddress;
    }
}
