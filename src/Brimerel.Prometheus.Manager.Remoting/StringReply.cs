using System;

namespace Brimerel.Prometheus.Manager.Remoting
{
    /// <summary>
    /// A text answer of the service.
    /// </summary>
    [Serializable]
    public class StringReply : ServicedCommand
    {
        public StringReply(string value)
        {
            m_value = value;
        }

        public string Value
        {
            get { return m_value; }
        }

        private readonly string m_value;
    }
}
