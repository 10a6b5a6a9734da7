// Stand-in for the maker's licence verification library (ExactiveLicensing): the source of a licence bunch.
namespace Brimerel.Exactive.Licensing.Source
{
    /// <summary>
    /// Where the licence strings of a bunch come from.
    /// </summary>
    public class LicenseSource
    {
        public LicenseSource(LicenseSourceType type)
        {
            m_type = type;
        }

        /// <summary>
        /// The kind of source.
        /// </summary>
        public LicenseSourceType Type
        {
            get { return m_type; }
        }

        private readonly LicenseSourceType m_type;
    }
}
