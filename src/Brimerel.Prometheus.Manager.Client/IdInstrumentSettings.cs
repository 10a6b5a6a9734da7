using System;

namespace Brimerel.Prometheus.Manager.Client
{
    /// <summary>
    /// Settings of one instrument with its identity, as clients receive them.
    /// </summary>
    [Serializable]
    public class IdInstrumentSettings : InstrumentSettings, IIdInstrumentSettings
    {
        /// <summary>
        /// A copy of <paramref name="source"/>.
        /// </summary>
        public IdInstrumentSettings(IIdInstrumentSettings source)
            : base(source)
        {
            Id = source.Id;
            m_serverId = source.ServerId;
            m_name = source.Name;
        }

        public int Id { get; set; }

        public int ServerId
        {
            get { return m_serverId; }
        }

        public string Name
        {
            get { return m_name; }
        }

        private readonly int m_serverId;
        private readonly string m_name;
    }
}
