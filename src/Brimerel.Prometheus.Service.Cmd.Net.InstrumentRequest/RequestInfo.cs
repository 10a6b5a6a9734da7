using System;
using System.Text;
using Brimerel.Prometheus.Cmd.Net.Urgent;
using Brimerel.Prometheus.IO;

namespace Brimerel.Prometheus.Service.Cmd.Net.InstrumentRequest
{
  /// <summary>
  /// Request information from the service on behalf of an instrument.
  /// </summary>
  internal class RequestInfo : BaseCommand
  {
    /// <summary>
    /// Create an info request object
    /// </summary>
    /// <param name="connection">Connection object</param>
    /// <param name="requestId">Request ID</param>
    /// <param name="tag">Tag of the requested information</param>
    public RequestInfo (Connection connection, ulong requestId, string tag) :
      base (connection, requestId)
    {
      // The tag is stored as given. A null tag is allowed and shows as an empty quoted string in
      // DebugDescription.
      m_tag = tag;
    }

    /// <summary>
    /// Register an event handler, which is fired when an RequestInfo command is received.
    /// </summary>
    public static event RequestInfoEventHandler Handler
    {
      // The handler list is static and shared by all RequestInfo commands on all connections.
      // Removal needs the same delegate instance.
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
        // Example: Id 3, NetId 3 and tag "status" give "RequestInfo[3n3, <connection> for
        // \"status\"]".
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
        if (null != Tag)
          result.Append(Tag);
        result.Append('"');
        result.Append(']');
        return result.ToString();
      }
    }

    /// <summary>
    /// Tag of the requested information
    /// </summary>
    public string Tag
    {
      get { return m_tag; }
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
        m_handler(this, new RequestInfoEventArgs(this));
    }

    #region private

    private string m_tag;

    // event handlers, shared by all commands of this type
    private static event RequestInfoEventHandler m_handler = null;

    /// <summary>
    /// Nothing to check for this request
    /// </summary>
    public override void Revealed ()
    {
    }

    #endregion
  }

  /// <summary>
  /// Event arguments transferred by an RequestInfo event handler
  /// </summary>
  internal class RequestInfoEventArgs : EventArgs
  {
    /// <summary>
    /// The arguments only wrap the command, so handlers read Tag and NetId through Command.
    /// </summary>
    public RequestInfoEventArgs (RequestInfo command)
    {
      m_command = command;
    }

    public RequestInfo Command
    {
      get { return m_command; }
    }

    private RequestInfo m_command;
  }
}
