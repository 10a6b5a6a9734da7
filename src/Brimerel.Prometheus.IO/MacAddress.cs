using System.Text;

namespace Brimerel.Prometheus.IO
{
    /// <summary>
    /// A hardware address, the 6 low bytes of a long.
    /// </summary>
    public struct MacAddress
    {
        public MacAddress(long address)
        {
            m_address = address;
        }

        /// <summary>
        /// The address as "00-11-22-33-44-55".
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder(17);
            for (int shift = 40; shift >= 0; shift -= 8)
            {
                if (builder.Length > 0)
                {
                    builder.Append('-');
                }
                builder.Append(((m_address >> shift) & 0xFF).ToString("X2"));
            }
            return builder.ToString();
        }

        private readonly long m_address;
    }
}
