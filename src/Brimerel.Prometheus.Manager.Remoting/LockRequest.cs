using System;

namespace Brimerel.Prometheus.Manager.Remoting
{
    /// <summary>
    /// Lock or unlock the instrument for the calling client (BoolReply).
    /// </summary>
    [Serializable]
    public class LockRequest : ServicedInstrumentCommand
    {
        public LockRequest(int id, bool lockInstrument)
            : base(id)
        {
            m_lockInstrument = lockInstrument;
        }

        public bool Lock
        {
            get { return m_lockInstrument; }
        }

        private readonly bool m_lockInstrument;
    }
}
