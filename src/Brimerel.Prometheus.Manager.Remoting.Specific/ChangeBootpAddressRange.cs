using System;

namespace Brimerel.Prometheus.Manager.Remoting.Specific
{
    /// <summary>
    /// Set the address range the BOOTP server serves; null or empty clears it (StringReply).
    /// </summary>
    [Serializable]
    public class ChangeBootpAddressRange : ServicedCoreCommand
    {
        public ChangeBootpAddressRange(string range)
        {
            m_range = range;
        }

        public string Range
        {
            get { return m_range; }
        }

        private readonly string m_range;
    }
}
