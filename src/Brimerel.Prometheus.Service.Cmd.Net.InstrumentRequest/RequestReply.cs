namespace Brimerel.Prometheus.Service.Cmd.Net.InstrumentRequest
{
  using System;
  using System.Text;

  using Brimerel.Prometheus;
  using Brimerel.Prometheus.Cmd.Net;
  using Brimerel.Prometheus.Cmd.Net.Base;
  using Brimerel.Prometheus.IO;
  using Brimerel.Prometheus.Layout;

  /// <summary>
  /// async command per packet
  /// send by the service after answering to a request
  /// </summary>
  internal class RequestReply : BaseCommand
  {
    #region constructors

    /// <summary>
    /// constructor for RequestReply object
    /// </summary>
    /// <param name="connection"></param>
    /// <param name="requestId"></param>
    /// <param name="status"></param>
    public RequestReply(Connection connection, ulong requestId, ReplyStatus status)
      : base(connection)
    {
      // Only the connection goes to the base. The id of the answered request is stored here and
      // exposed as RequestId.
      m_requestId = requestId;
      m_status = status;
    }

    #endregion constructors

    #region event handling

    /// <summary>
    /// event handler for service side request initialisation
    /// </summary>
    static internal event RequestReplyEventHandler Handler
    {
      // Static event: subscribers receive replies from all connections and remain referenced until
      // they unsubscribe.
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
    /// fire the service side RequestReply event
    /// </summary>
    override public void Fire()
    {
      DebugFire();
      // Without subscribers the reply is dropped after DebugFire. A throwing handler propagates
      // out of Fire and stops the remaining handlers.
      if (null != m_handler)
      {
        m_handler(this, new RequestReplyEventArgs(this));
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
        // Known statuses get a fixed label, and TypeMismatch is logged as "unknown item", so log
        // searches for that status need that text. Any other value falls to the default, which
        // prints the enum's own text: its member name, or its number when no member matches.
        switch (Status)
        {
          case ReplyStatus.Ok:
            builder.Append(": OK");
            break;
          case ReplyStatus.Fail:
            builder.Append(": Fail");
            break;
          case ReplyStatus.Timeout:
            builder.Append(": Timeout");
            break;
          case ReplyStatus.TypeMismatch:
            builder.Append(": unknown item");
            break;
          case ReplyStatus.OutOfMemory:
            builder.Append(": out of memory");
            break;
          default:
            builder.Append(": ");
            builder.Append(Status);
            break;
        }
        builder.Append(']');
        return (builder.ToString());
      }
    }

    /// <summary>
    /// read the requestId
    /// </summary>
    public ulong RequestId
    {
      get
      {
        return (m_requestId);
      }
    }

    /// <summary>
    /// read the status of this reply
    /// </summary>
    public ReplyStatus Status
    {
      get
      {
        return (m_status);
      }
    }

    #endregion properties

    #region data members

    /// <summary>
    /// event handler for service side RequestReply
    /// </summary>
    static private event RequestReplyEventHandler m_handler;

    /// <summary>
    /// the request this reply is associated with
    /// </summary>
    private ulong m_requestId;

    /// <summary>
    /// the status of this reply
    /// </summary>
    private ReplyStatus m_status;
    #endregion data members
  }
}
