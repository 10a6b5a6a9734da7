using System;

namespace Brimerel.Prometheus.Manager.Remoting.Specific
{
    /// <summary>
    /// Restart the server of an instrument (BoolReply).
    /// </summary>
    [Serializable]
    public class ResetInstrument : ServicedCoreCommand
    {
        public ResetInstrument(int id)
        {
            m_id = id;
        }

        public int Id
        {
            get { return m_id; }
        }

        private readonly int m_id;
    }
}
