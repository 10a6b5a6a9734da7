namespace Brimerel.Prometheus.IO
{
    /// <summary>
    /// Identifies the core server or instrument a command belongs to.
    /// </summary>
    public interface IOrigin
    {
        /// <summary>
        /// Id of the instrument in the registry.
        /// </summary>
        int RegistryId { get; }

        /// <summary>
        /// Name of the instrument.
        /// </summary>
        string InstrumentName { get; }
    }
}
