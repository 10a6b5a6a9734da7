using System;

namespace Brimerel.Prometheus.Manager.Remoting.Specific
{
    /// <summary>
    /// Remove an instrument and its registry entries (BoolReply).
    /// </summary>
    [Serializable]
    public class DeleteInstrument : ServicedCoreCommand
    {
        public DeleteInstrument(int id)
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
