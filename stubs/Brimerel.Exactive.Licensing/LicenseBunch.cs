// Stand-in for the maker's licence verification library (ExactiveLicensing): licences from one source.
using System.Collections.Generic;
using Brimerel.Exactive.Licensing.Source;

namespace Brimerel.Exactive.Licensing
{
    /// <summary>
    /// The licence sets read from one source.
    /// </summary>
    public abstract class LicenseBunch
    {
        protected LicenseBunch(LicenseSource source)
        {
            m_source = source;
        }

        /// <summary>
        /// Where the licences come from.
        /// </summary>
        public LicenseSource Source
        {
            get { return m_source; }
        }

        /// <summary>
        /// The licence sets the source holds now, verified or not.
        /// </summary>
        public abstract IEnumerable<LicenseSet> Licenses { get; }

        private readonly LicenseSource m_source;
    }
}
