using System;
using Brimerel.Prometheus.Manager.Client;

namespace Brimerel.Prometheus.Manager.Remoting.Specific
{
    /// <summary>
    /// Configure an instrument under a given registry index unless it exists (StringReply "OK", "Exists" or the error).
    /// </summary>
    [Serializable]
    public class AddMissingInstrument : ServicedCoreCommand
    {
        public AddMissingInstrument(int index, InstrumentSettings settings)
        {
            m_index = index;
            m_settings = settings;
        }

        public int Index
        {
            get { return m_index; }
        }

        public InstrumentSettings Settings
        {
            get { return m_settings; }
        }

        private readonly int m_index;
        private readonly InstrumentSettings m_settings;
    }
}
