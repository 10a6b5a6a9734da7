using Brimerel.Prometheus.Cmd.Net.Base;

namespace Brimerel.Prometheus.Cmd
{
    /// <summary>
    /// Turns the data received on a connection into commands.
    /// </summary>
    public interface ICommandInterpreter
    {
        /// <summary>
        /// Called for every received buffer or datagram.
        /// </summary>
        void NetToCmd(ReadNetworkData readNetworkData);

        /// <summary>
        /// Called after data was sent; errorDescription is null on success.
        /// </summary>
        void NetAcknowledgement(SendNetworkData sendNetworkData, string errorDescription);
    }
}
