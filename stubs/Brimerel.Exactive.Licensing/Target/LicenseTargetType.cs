// Stand-in for the maker's licence verification library (ExactiveLicensing): what a licence is bound to.
namespace Brimerel.Exactive.Licensing.Target
{
    /// <summary>
    /// What a licence set is bound to.
    /// </summary>
    public enum LicenseTargetType
    {
        /// <summary>Not verified: the set grants nothing.</summary>
        None,
        /// <summary>Bound to one instrument, known by its MAC address.</summary>
        Instrument,
        /// <summary>Valid for every instrument.</summary>
        Any
    }
}
