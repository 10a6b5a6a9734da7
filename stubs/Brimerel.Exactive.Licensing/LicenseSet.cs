// Stand-in for the maker's licence verification library (ExactiveLicensing): one licence string. The maker's
// licence format and public key are not in this repository, so no licence string verifies here.
using System;
using System.Linq;
using Brimerel.Exactive.Licensing.Source;
using Brimerel.Exactive.Licensing.Target;

namespace Brimerel.Exactive.Licensing
{
    /// <summary>
    /// The privileges one licence string grants and what they are bound to.
    /// </summary>
    public sealed class LicenseSet
    {
        private const string Base64Characters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/=";

        private LicenseSet(string licenseString, LicenseTargetType targetType, long target,
            LicenseDescriptionDictionary privileges)
        {
            m_licenseString = licenseString;
            m_targetType = targetType;
            m_target = target;
            m_privileges = privileges;
        }

        /// <summary>
        /// Read and verify a licence string (a signed Base64 blob). Null when the text is no licence string.
        /// Verifying needs the maker's public key, which is not here: every set made has TargetType None and
        /// grants nothing.
        /// </summary>
        /// <param name="licenseString">One licence string.</param>
        /// <param name="source">The source of the bunch the set is meant for.</param>
        public static LicenseSet CreateFrom(string licenseString, LicenseSource source)
        {
            if (string.IsNullOrEmpty(licenseString) || licenseString.Any(c => Base64Characters.IndexOf(c) < 0))
                return null;
            try
            {
                Convert.FromBase64String(licenseString);
            }
            catch (FormatException)
            {
                return null;
            }
            return new LicenseSet(licenseString, LicenseTargetType.None, 0, new LicenseDescriptionDictionary());
        }

        /// <summary>
        /// What the set is bound to; None when the string did not verify.
        /// </summary>
        public LicenseTargetType TargetType
        {
            get { return m_targetType; }
        }

        /// <summary>
        /// The MAC address of the instrument a set of TargetType Instrument is bound to.
        /// </summary>
        public long Target
        {
            get { return m_target; }
        }

        /// <summary>
        /// The privileges granted, by machine name.
        /// </summary>
        public LicenseDescriptionDictionary Privileges
        {
            get { return m_privileges; }
        }

        /// <summary>
        /// The licence string as given.
        /// </summary>
        public string LicenseString
        {
            get { return m_licenseString; }
        }

        private readonly string m_licenseString;
        private readonly LicenseTargetType m_targetType;
        private readonly long m_target;
        private readonly LicenseDescriptionDictionary m_privileges;
    }
}
