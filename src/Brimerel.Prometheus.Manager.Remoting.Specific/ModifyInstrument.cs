using System;
using Brimerel.Prometheus.Manager.Client;

namespace Brimerel.Prometheus.Manager.Remoting.Specific
{
    /// <summary>
    /// Change the settings of an instrument; a null Properties keeps them (BoolReply).
    /// </summary>
    [Serializable]
    public class ModifyInstrument : ServicedCoreCommand
    {
        public ModifyInstrument(int id, InstrumentSettings settings)
        {
            m_id = id;
            m_settings = settings;
        }

        public int Id
        {
            get { return m_id; }
        }

        public InstrumentSettings Settings
        {
            get { return m_settings; }
        }

        private readonly int m_id;
        private readonly InstrumentSettings m_settings;
    }
}
