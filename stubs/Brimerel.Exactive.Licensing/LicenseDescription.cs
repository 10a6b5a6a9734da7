// Stand-in for the maker's licence verification library (ExactiveLicensing): a granted privilege.
using System;

namespace Brimerel.Exactive.Licensing
{
    /// <summary>
    /// A granted privilege and when it expires.
    /// </summary>
    [Serializable]
    public class LicenseDescription
    {
        public LicenseDescription(DateTime timeout)
        {
            m_timeout = timeout;
        }

        /// <summary>
        /// Absolute expiry (UTC); DateTime.MaxValue for a permanent licence.
        /// </summary>
        public DateTime Timeout
        {
            get { return m_timeout; }
        }

        public override bool Equals(object obj)
        {
            LicenseDescription other = obj as LicenseDescription;
            return other != null && other.m_timeout == m_timeout;
        }

        public override int GetHashCode()
        {
            return m_timeout.GetHashCode();
        }

        private readonly DateTime m_timeout;
    }
}
