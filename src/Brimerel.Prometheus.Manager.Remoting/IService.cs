using System;
using Brimerel.Prometheus.Data;

namespace Brimerel.Prometheus.Manager.Remoting
{
    /// <summary>
    /// What client programs call on the service. A client says Hello with the URLs of its callback
    /// object (<see cref="ITune"/>), pings with NopService and leaves with GoodBye; every id is the
    /// merged instrument id it received with InstrumentGain.
    /// </summary>
    public interface IService
    {
        bool NopService(Guid guid);

        bool GoodBye(Guid guid);

        bool Hello(Guid guid, string[] clientConnect, CallerInfo callerInfo);

        bool Subscribe(int id, ControlTreeSubscriber[] watchList);

        bool Unsubscribe(int id, ControlTreeSubscriber[] watchList);

        bool RequestContextMenu(int id, ControlTreeSubscriber node);

        bool ExecuteContextMenu(int id, ControlTreeSubscriber node, ControlTreeContextItem item, string argument,
            PropagationContext propagationContext);

        ServicedCommand Service(ServicedInstrumentCommand command);

        ServicedCommand Service(ServicedCoreCommand command);
    }
}
