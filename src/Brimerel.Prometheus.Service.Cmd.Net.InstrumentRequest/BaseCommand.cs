using Brimerel.Prometheus.Cmd;
using Brimerel.Prometheus.Cmd.Net.Urgent;
using Brimerel.Prometheus.IO;

namespace Brimerel.Prometheus.Service.Cmd.Net.InstrumentRequest
{
  /// <summary>
  /// Base type for all commands, which are transferred from an instrument to the service.
  /// Each request is solved via a callback handler using registered events.
  /// </summary>
  public abstract class BaseCommand : ServiceCommand
  {
    /// <summary>
    /// Constructor, this type is not usable on its own.
    /// This constructor is used when the command was received from a network packet
    /// </summary>
    /// <param name="connection">Connection, from where the command was sent</param>
    /// <param name="requestId">TCP only: Request number associated with this request</param>
    public BaseCommand (Connection connection, ulong requestId) :
      base(connection)
    {
      // The request number is stored twice so that NetId keeps the value received in the packet,
      // apart from Id.
      this.Id = requestId;
      m_netId = requestId;
    }

    /// <summary>
    /// Constructor, this type is not usable on its own.
    /// This constructor is used when the command is created internally by the service.
    /// </summary>
    /// <param name="connection">Connection, from where the command was sent</param>
    public BaseCommand (Connection connection) :
      base(connection)
    {
      // A null NetId marks a command created by the service itself, not received from the network.
      this.m_netId = null;
    }

    /// <summary>
    /// Accessor method to get the network ID
    /// </summary>
    public ulong? NetId
    {
      get
      {
        return m_netId;
      }
    }
    #region private

    /// <summary>
    /// Holds a value only when the command was built from a network packet.
    /// </summary>
    private ulong? m_netId;

    #endregion
  }
}
