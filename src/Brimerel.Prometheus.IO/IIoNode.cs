using System.Net.Sockets;
using System.Threading;
using Brimerel.Prometheus.Cmd;

namespace Brimerel.Prometheus.IO
{
    /// <summary>
    /// The network thread as a connection sees it.
    /// </summary>
    public interface IIoNode : IOrigin
    {
        /// <summary>
        /// Queue a command for the network thread.
        /// </summary>
        void Enqueue(ServiceCommand command);

        /// <summary>
        /// Let the network thread wait for a pending socket operation.
        /// </summary>
        void AddPendingConnection(WaitHandle handle, Socket socket);

        /// <summary>
        /// Stop waiting for a socket operation.
        /// </summary>
        void RemovePendingConnection(WaitHandle handle);
    }
}
