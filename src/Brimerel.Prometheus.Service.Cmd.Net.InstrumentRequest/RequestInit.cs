namespace Brimerel.Prometheus.Service.Cmd.Net.InstrumentRequest
{
  using System;
  using System.Text;

  using Brimerel.Prometheus;
  using Brimerel.Prometheus.Cmd.Net.Base;
  using Brimerel.Prometheus.IO;
  using Brimerel.Prometheus.Layout;

  /// <summary>
  /// async command per packet
  /// send by the instrument controller
  /// </summary>
  internal class RequestInit : BaseCommand
  {
    #region constructors

    /// <summary>
    /// Constructor for RequestInit object
    /// </summary>
    /// <param name="connection"></param>
    /// <param name="requestId"></param>
    /// <param name="version"></param>
    /// <param name="instrument"></param>
    public RequestInit(Connection connection, ulong requestId, uint version, string instrument)
      : base(connection, requestId)
    {
      // Unlike the reply commands, the request id goes to the base constructor here rather than
      // into a field of this class.
      m_instrument = instrument;
      m_version = version;
    }

    #endregion constructors

    #region event handling

    /// <summary>
    /// event handler for service side request initialisation
    /// </summary>
    static internal event RequestInitEventHandler Handler
    {
      // Static event: subscribers receive RequestInit commands from every connection and stay
      // referenced until they are removed.
      add
      {
        m_handler += value;
      }

      remove
      {
        m_handler -= value;
      }

    }

    /// <summary>
    /// fire the service side RequestInit event
    /// </summary>
    override public void Fire()
    {
      DebugFire();
      // Without subscribers the command is ignored after DebugFire. A handler that throws stops
      // the remaining handlers, and the exception propagates out of Fire.
      if (null != m_handler)
      {
        m_handler(this, new RequestInitEventArgs(this));
      }
    }

    /// <summary>
    /// nothing needed here, ignore these
    /// </summary>
    public override void Revealed() { }

    #endregion event handling

    #region properties

    /// <summary>
    /// return an informative debug string for debugging, logging etc.
    /// </summary>
    public override String DebugDescription
    {
      get
      {
        StringBuilder builder = new StringBuilder(256);
        builder.Append(GetType().Name);
        builder.Append('[');
        builder.Append(Id);
        if (null != NetId)
        {
          builder.Append('n');
          builder.Append((null != NetId) ? ((ulong)NetId) : 0);
        }
        builder.Append(", ");
        if (null != Connection)
        {
          builder.Append(Connection.DebugString);
        }
        builder.Append(" from \"");
        // A null name still prints the quotes, giving from "".
        if (null != InstrumentName)
        {
          builder.Append(InstrumentName);
        }
        builder.Append("\" with version ");
        // The version packs two 16-bit parts. The upper half is printed first and the lower half
        // second, so 0x00020005 prints as "2.5".
        builder.Append(InstrumentVersion >> 16);
        builder.Append('.');
        builder.Append(InstrumentVersion & 0xffff);
        builder.Append(']');
        return (builder.ToString());
      }
    }

    /// <summary>
    /// returns the name of the connecting instrument
    /// </summary>
    public string InstrumentName
    {
      get
      {
        return (m_instrument);
      }
    }

    /// <summary>
    /// returns the version of the connecting instrument
    /// </summary>
    public uint InstrumentVersion
    {
      get
      {
        return (m_version);
      }
    }

    #endregion properties

    #region data members

    /// <summary>
    /// event handler for service side initialisation
    /// </summary>
    static private event RequestInitEventHandler m_handler;

    /// <summary>
    /// name of the instrument that joins
    /// </summary>
    private string m_instrument;

    /// <summary>
    /// version of the instrument that joins
    /// </summary>
    private uint m_version;
    #endregion data members
  }
}
