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
  /// send by the service after answering to a <see cref="RequestInfo"/> command
  /// </summary>
  internal class RequestInfoDone : BaseCommand
  {
    #region constructors

    /// <summary>
    /// constructor for RequestInfoDone object
    /// </summary>
    /// <param name="connection"></param>
    /// <param name="requestId"></param>
    /// <param name="reply"></param>
    public RequestInfoDone(Connection connection, ulong requestId, string reply)
      : base(connection)
    {
      // RequestId is the id of the answered RequestInfo. It is kept in this class because the base
      // constructor receives only the connection.
      m_requestId = requestId;
      m_reply = reply;
    }

    #endregion constructors

    #region event handling

    /// <summary>
    /// event handler for service side request initialisation
    /// </summary>
    static internal event RequestInfoDoneEventHandler Handler
    {
      // The event is static, so every subscriber receives every RequestInfoDone, whatever its
      // connection, and stays referenced until it is removed.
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
    /// fire the service side RequestInfo event
    /// </summary>
    override public void Fire()
    {
      DebugFire();
      // With no subscriber the command is dropped after DebugFire. Handlers run synchronously on
      // the calling thread. One that throws stops the remaining handlers, and the exception
      // propagates out of Fire.
      if (null != m_handler)
      {
        m_handler(this, new RequestInfoDoneEventArgs(this));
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
        // The 'n' part appears only when NetId has a value, e.g. "RequestInfoDone[7n42,
        // <connection>: reply]" versus "RequestInfoDone[7, <connection>: reply]".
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
        // A null reply appends nothing, leaving ": ]".
        builder.Append(Reply);
        builder.Append(']');
        return (builder.ToString());
      }
    }

    /// <summary>
    /// read the request id
    /// </summary>
    public ulong RequestId
    {
      get
      {
        return (m_requestId);
      }
    }

    /// <summary>
    /// read the reply to send
    /// </summary>
    public String Reply
    {
      get
      {
        return (m_reply);
      }
    }

    #endregion properties

    #region data members

    /// <summary>
    /// event handler for service side RequestInfoDone
    /// </summary>
    static private event RequestInfoDoneEventHandler m_handler;

    /// <summary>
    /// the request id this reply is associated with
    /// </summary>
    private ulong m_requestId;

    /// <summary>
    /// the string to send as a reply to a sent <see cref="RequestInfo"/>
    /// </summary>
    private String m_reply;
    #endregion data members
  }
}
