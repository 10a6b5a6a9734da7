using Brimerel.Prometheus.IO;

namespace Brimerel.Prometheus.Cmd.Net.Urgent
{
    /// <summary>
    /// Base type of the urgent (UDP) commands, the instrument command base of the service.
    /// </summary>
    public abstract class BaseCommand : Brimerel.Prometheus.Service.Cmd.Net.InstrumentRequest.BaseCommand
    {
        protected BaseCommand(Connection connection)
            : base(connection)
        {
        }
    }
}
