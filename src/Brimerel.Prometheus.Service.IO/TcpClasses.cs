using System.Net.Sockets;

using Brimerel.Prometheus.Cmd.Net;
using Brimerel.Prometheus.Cmd.Net.Base;

namespace Brimerel.Prometheus.Service.IO
{
    //
    // Summary:
    //     Represents the method that handles the events.
    //
    // Parameters:
    //   packet:
    //     The read network data.
    internal delegate void TcpCommandDelegate(ReadNetworkData packet);
}
