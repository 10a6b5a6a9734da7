using System;
using System.Net;
using System.Text;
using Brimerel.Prometheus.Cmd.Net.Urgent;
using Brimerel.Prometheus.IO;

namespace Brimerel.Prometheus.Service.Cmd.Net.Urgent
{
  /// <summary>
  /// Notification that an instrument has booted and announced itself with an urgent packet.
  /// </summary>
  internal class UrgentReboot : BaseCommand
  {
    /// <summary>
    /// Constructor for internal use
    /// </summary>
    /// <param name="endpointInstrument">Endpoint of the instrument</param>
    /// <param name="connection">Connection, from where the command was sent</param>
    /// <param name="instrument">Name of the instrument</param>
    /// <param name="version">Version of the instrument</param>
    public UrgentReboot (Connection connection, string instrument, uint version, IPEndPoint endpointInstrument) :
      base (connection)
    {
      // This uses the base constructor without a request number, so NetId is always null for this
      // command.
      this.m_endpointInstrument = endpointInstrument;
      this.m_instrument = instrument;
      this.m_version = version;
    }

    /// <summary>
    /// Register an event handler, which is fired when an UrgentReboot command is received.
    /// </summary>
    public static event UrgentRebootEventHandler Handler
    {
      // The handler list is static and shared by every UrgentReboot from every connection. Removal
      // needs the same delegate instance.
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
        StringBuilder text = new StringBuilder(256);
        text.Append(this.GetType().Name);
        text.Append('[');
        text.Append(this.Id);
        text.Append(", ");
        if (null != this.Connection)
          text.Append(this.Connection.DebugString);
        text.Append(" from \"");
        if (null != InstrumentName)
          text.Append(InstrumentName);
        // With an endpoint, the closing quote is followed by "=" and the endpoint. Without one,
        // only the quote is written.
        if (null != this.InstrumentEndpoint)
        {
          text.Append("\"=");
          text.Append(this.InstrumentEndpoint);
        }
        else
          text.Append('"');
        text.Append(" with version ");
        // The high 16 bits are printed as the major part and the low 16 bits as the minor part.
        // For example, 131077 (0x00020005) prints as "2.5".
        text.Append(this.InstrumentVersion >> 16);
        text.Append('.');
        text.Append(this.InstrumentVersion & 0xffff);
        text.Append(']');
        return text.ToString();
      }
    }

    /// <summary>
    /// Get the IP address and port number of the instrument
    /// </summary>
    public IPEndPoint InstrumentEndpoint
    {
      get { return this.m_endpointInstrument; }
    }

    /// <summary>
    /// Get the name of the instrument
    /// </summary>
    public string InstrumentName
    {
      get { return this.m_instrument; }
    }

    /// <summary>
    /// Get the version number of the instrument, who connects
    /// </summary>
    public uint InstrumentVersion
    {
      get { return this.m_version; }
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
        m_handler(this, new UrgentRebootEventArgs(this));
    }

    #region private

    private IPEndPoint m_endpointInstrument;
    private string m_instrument;
    private uint m_version;

    // event handlers, shared by all commands of this type
    private static event UrgentRebootEventHandler m_handler = null;

    /// <summary>
    /// Nothing to check for urgent commands
    /// </summary>
    public override void Revealed ()
    {
    }

    #endregion
  }

  /// <summary>
  /// Event arguments transferred by an UrgentReboot event handler
  /// </summary>
  internal class UrgentRebootEventArgs : EventArgs
  {
    /// <summary>
    /// The arguments only wrap the command, so handlers read the name, version and endpoint through
    /// Command.
    /// </summary>
    public UrgentRebootEventArgs (UrgentReboot command)
    {
      m_command = command;
    }

    public UrgentReboot Command
    {
      get { return m_command; }
    }

    private UrgentReboot m_command;
  }
}
