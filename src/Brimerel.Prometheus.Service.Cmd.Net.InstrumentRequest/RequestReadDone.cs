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
  /// send by the service after answering to a <see cref="RequestRead"/> command
  /// </summary>
  internal class RequestReadDone : BaseCommand
  {
    #region constructors

    /// <summary>
    /// constructor for RequestReadDone object
    /// </summary>
    /// <param name="connection"></param>
    /// <param name="requestId"></param>
    /// <param name="content"></param>
    /// <param name="timestamp"></param>
    public RequestReadDone(Connection connection, ulong requestId, byte[] content, uint timestamp)
      : base(connection)
    {
      // The base receives only the connection, so the id of the RequestRead being answered is kept
      // in this class. The content array is stored by reference and not copied. Changes the caller
      // makes to it after construction show through Content.
      m_requestId = requestId;
      m_content = content;
      m_timestamp = timestamp;
    }

    #endregion constructors

    #region event handling

    /// <summary>
    /// event handler for service side request initialisation
    /// </summary>
    static internal event RequestReadDoneEventHandler Handler
    {
      // Static event: every subscriber gets every RequestReadDone, whatever the connection, until
      // it is removed.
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
    /// fire the service side RequestReadDone event
    /// </summary>
    override public void Fire()
    {
      DebugFire();
      // Nothing happens without subscribers. An exception from a handler leaves later handlers
      // uncalled and propagates to the caller of Fire.
      if (null != m_handler)
      {
        m_handler(this, new RequestReadDoneEventArgs(this));
      }
    }

    /// <summary>
    /// nothing needed here, ignore these
    /// </summary>
    public override void Revealed() { }

    #endregion event handling

    #region properties

    /// <summary>
    /// returns an informative debug string for debugging, logging etc.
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
        builder.Append(": ");
        // Only the length of the content is logged, not its bytes, e.g. "RequestReadDone[9n5,
        // <connection>: 1024 bytes]". Content must be non-null here, or the getter throws.
        builder.Append(Content.Length);
        builder.Append(" bytes]");
        return (builder.ToString());
      }
    }

    /// <summary>
    /// returns the id of the request this answer belongs to
    /// </summary>
    public ulong RequestId
    {
      get
      {
        return (m_requestId);
      }
    }

    /// <summary>
    /// returns the data that was be read
    /// </summary>
    public byte[] Content
    {
      get
      {
        return (m_content);
      }
    }

    /// <summary>
    /// returns the timestamp of the last modification of the read data
    /// </summary>
    public uint Timestamp
    {
      // Passed through unchanged as a 32-bit value. This class does not interpret it.
      get
      {
        return (m_timestamp);
      }
    }

    #endregion properties

    #region data members

    /// <summary>
    /// event handler for service side RequestReadDone
    /// </summary>
    static private event RequestReadDoneEventHandler m_handler;

    /// <summary>
    /// the id of the request this reply is associated with
    /// </summary>
    private ulong m_requestId;

    /// <summary>
    /// the data that was read
    /// </summary>
    private byte[] m_content;

    /// <summary>
    /// timestamp of the modification
    /// </summary>
    uint m_timestamp;

    #endregion data members
  }
}
