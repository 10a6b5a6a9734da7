using Brimerel.Prometheus.IO;

namespace Brimerel.Prometheus.Cmd.Net.InstrumentData
{
    /// <summary>
    /// Base type of the instrument data (TCP) commands; NetId is the request id of a command received from the instrument.
    /// </summary>
    public abstract class BaseCommand : Brimerel.Prometheus.Service.Cmd.Net.InstrumentRequest.BaseCommand
    {
        protected BaseCommand(Connection connection)
            : base(connection)
        {
        }

        protected BaseCommand(Connection connection, ulong requestId)
            : base(connection, requestId)
        {
        }
    }
}
