using System;

namespace Brimerel.Prometheus.Manager.Remoting
{
    /// <summary>
    /// Lock the instrument for direct access, cooperatively or exclusively, or release such locks (BoolReply).
    /// </summary>
    [Serializable]
    public class DirectAccessLockRequest : ServicedInstrumentCommand
    {
        /// <summary>
        /// What the request does.
        /// </summary>
        public enum OperationType
        {
            LockCoperative,
            LockExclusively,
            Unlock,
            UnlockAll,
            /// <summary>Release every lock of a client that has gone; the same as UnlockAll.</summary>
            UnlockForAll = UnlockAll
        }

        public DirectAccessLockRequest(int id, OperationType operation)
            : base(id)
        {
            m_operation = operation;
        }

        public OperationType Operation
        {
            get { return m_operation; }
        }

        public override string ToString()
        {
            return base.ToString() + " " + m_operation;
        }

        private readonly OperationType m_operation;
    }
}
