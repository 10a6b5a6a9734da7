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
  internal class RequestRead : BaseCommand
  {
    #region constructors

    /// <summary>
    /// constructor for RequestRead object
    /// </summary>
    /// <param name="connection"></param>
    /// <param name="requestId"></param>
    /// <param name="path"></param>
    public RequestRead(Connection connection, ulong requestId, string path)
      : base(connection, requestId)
    {
      // The request id is handed to the base, and only the path is stored here. Path may be null,
      // which DebugDescription tolerates.
      m_path = path;
    }

    #endregion constructors

    #region event handling

    /// <summary>
    /// event handler for service side request initialisation
    /// </summary>
    static internal event RequestReadEventHandler Handler
    {
      // Static event shared by all instances, so a subscriber sees read requests from every
      // connection until it is removed.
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
    /// fire the service side RequestRead event
    /// </summary>
    override public void Fire()
    {
      DebugFire();
      // With no subscriber the request is dropped after DebugFire. A throwing handler propagates
      // out of Fire, and the remaining handlers do not run.
      if (null != m_handler)
      {
        m_handler(this, new RequestReadEventArgs(this));
      }
    }

    /// <summary>
    /// nothing needed here, ignore these
    /// </summary>
    public override void Revealed() { }

    #endregion event handling

    #region properties

    /// <summary>
    /// return a debug description of the command for debugging, logging, etc.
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
        builder.Append(" for \"");
        // A null path prints an empty quoted string, e.g. RequestRead[3, <connection> for ""].
        if (null != Path)
        {
          builder.Append(Path);
        }
        builder.Append('\"');
        builder.Append(']');
        return (builder.ToString());
      }
    }

    /// <summary>
    /// get the path of the object to be read
    /// </summary>
    public string Path
    {
      get
      {
        return (m_path);
      }
    }

    #endregion properties

    #region data members

    /// <summary>
    /// event handler for service side RequestRead
    /// </summary>
    static private event RequestReadEventHandler m_handler;

    /// <summary>
    /// the path (ie. file/folder name) to be read
    /// </summary>
    private string m_path;

    #endregion data members
  }
}
