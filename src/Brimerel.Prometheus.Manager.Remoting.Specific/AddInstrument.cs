using System;
using Brimerel.Prometheus.Manager.Client;

namespace Brimerel.Prometheus.Manager.Remoting.Specific
{
    /// <summary>
    /// Configure a new instrument; BasePort 0 takes a free block of ports (BoolReply).
    /// </summary>
    [Serializable]
    public class AddInstrument : ServicedCoreCommand
    {
        public AddInstrument(InstrumentSettings settings)
        {
            m_settings = settings;
        }

        public InstrumentSettings Settings
        {
            get { return m_settings; }
        }

        private readonly InstrumentSettings m_settings;
    }
}
