using System;
using System.Text;
using Brimerel.Prometheus.Cmd.Net.Urgent;
using Brimerel.Prometheus.IO;

namespace Brimerel.Prometheus.Service.Cmd.Net.InstrumentRequest
{
  /// <summary>
  /// Request a conversion in the service on behalf of an instrument.
  /// </summary>
  internal class RequestConvert : BaseCommand
  {
    /// <summary>
    /// Create a request object
    /// </summary>
    /// <param name="connection">Connection object</param>
    /// <param name="requestId">Request ID</param>
    /// <param name="arguments">Arguments of the request</param>
    public RequestConvert (Connection connection, ulong requestId, string arguments) :
      base (connection, requestId)
    {
      m_arguments = arguments;
    }

    /// <summary>
    /// Register an event handler, which is fired when an RequestConvert command is received.
    /// </summary>
    public static event RequestConvertEventHandler Handler
    {
      // The handler list is static, so a handler registered once receives every RequestConvert
      // from every connection. Removal needs the same delegate instance.
      add { m_handler += value; }
      remove { m_handler -= value; }
    }

    /// <summary>
    /// Description of the command (name, attributes)
    /// </summary>
    public override string DebugDescription
    {
      get
      {
        // Example: Id 7, NetId 7 and arguments "x" give "RequestConvert[7n7, <connection> for
        // \"\", arguments=x]".
        StringBuilder result = new StringBuilder(256);
        result.Append(this.GetType().Name);
        result.Append('[');
        result.Append(this.Id);
        if (NetId != null)
        {
          result.Append('n');
          // The cast relies on the null check above, because it would throw on a null NetId.
          result.Append((ulong) NetId);
        }
        result.Append(", ");
        if (null != this.Connection)
          result.Append(this.Connection.DebugString);
        result.Append(" for \"");
        result.Append("\", arguments=");
        // With null arguments the text after "arguments=" stays empty.
        if (null != Arguments)
          result.Append(Arguments);
        result.Append(']');
        return result.ToString();
      }
    }

    /// <summary>
    /// Get the arguments parameter
    /// </summary>
    public string Arguments
    {
      get { return m_arguments; }
    }

    /// <summary>
    /// Execute command and fire all events
    /// </summary>
    public override void Fire()
    {
      // DebugFire runs on every call, even when no handler is registered.
      this.DebugFire();
      // only if any event delegate was registered
      if (null != m_handler)
        m_handler(this, new RequestConvertEventArgs(this));
    }

    #region private

    private string m_arguments;

    // event handlers, shared by all commands of this type
    private static event RequestConvertEventHandler m_handler = null;

    /// <summary>
    /// Nothing to check for this request
    /// </summary>
    public override void Revealed ()
    {
    }

    #endregion
  }

  /// <summary>
  /// Event arguments transferred by an RequestConvert event handler
  /// </summary>
  internal class RequestConvertEventArgs : EventArgs
  {
    /// <summary>
    /// The arguments only wrap the command, so handlers read Arguments, NetId and Connection
    /// through Command.
    /// </summary>
    public RequestConvertEventArgs (RequestConvert command)
    {
      m_command = command;
    }

    public RequestConvert Command
    {
      get { return m_command; }
    }

    private RequestConvert m_command;
  }
}
