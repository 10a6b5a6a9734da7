using System.Net;

namespace Brimerel.Prometheus.Manager.Client
{
    /// <summary>
    /// The connection settings of one instrument, read-only.
    /// </summary>
    public interface IInstrumentSettings
    {
        /// <summary>
        /// Whether the values come from a real source.
        /// </summary>
        bool Initialized { get; }

        int BasePort { get; }

        string LogPath { get; }

        string InstrumentPath { get; }

        long MacAddress { get; }

        IPAddress NetworkAddress { get; }

        int MaxAuditRecordLength { get; }

        string PublicName { get; }

        /// <summary>
        /// The properties string (see <see cref="OfflineConfiguration.OfflineInstrumentProperties"/>).
        /// </summary>
        string Properties { get; }
    }
}
