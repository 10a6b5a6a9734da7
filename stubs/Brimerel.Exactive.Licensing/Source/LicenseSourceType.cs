// Stand-in for the maker's licence verification library (ExactiveLicensing): kinds of licence sources.
namespace Brimerel.Exactive.Licensing.Source
{
    /// <summary>
    /// Where licence strings come from.
    /// </summary>
    public enum LicenseSourceType
    {
        /// <summary>Held in memory only (licences a tune application passed for this session).</summary>
        Memory,
        /// <summary>A file on a fixed disk.</summary>
        File,
        /// <summary>A file on removable media, which may be swapped at any time.</summary>
        Device
    }
}
