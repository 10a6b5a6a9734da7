using System;

namespace Brimerel.Prometheus.Manager.Remoting
{
    /// <summary>
    /// A yes/no answer of the service.
    /// </summary>
    [Serializable]
    public class BoolReply : ServicedCommand
    {
        public BoolReply(bool value)
        {
            m_value = value;
        }

        public bool Value
        {
            get { return m_value; }
        }

        private readonly bool m_value;
    }
}
