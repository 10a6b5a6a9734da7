namespace Brimerel.Prometheus.Manager.Client
{
    /// <summary>
    /// The settings of one instrument with its identity.
    /// </summary>
    public interface IIdInstrumentSettings : IInstrumentSettings
    {
        /// <summary>
        /// The id a client sees: the registry id, merged with the client's id for clients.
        /// </summary>
        int Id { get; }

        /// <summary>
        /// The registry id.
        /// </summary>
        int ServerId { get; }

        /// <summary>
        /// The name of the registry entry.
        /// </summary>
        string Name { get; }
    }
}
