namespace Brimerel.Prometheus.Service.Cmd.Net.InstrumentRequest
{
  using System;

  /// <summary>
  /// holds the event arguments for events of type <see cref="RequestReply"/>
  /// </summary>
  internal class RequestReplyEventArgs : EventArgs
  {
    #region constructors

    /// <summary>
    /// constructor for <see cref="RequestReplyEventArgs"/>
    /// </summary>
    /// <param name="command"></param>
    public RequestReplyEventArgs(RequestReply command)
    {
      // Keeps a reference to the command itself, so Status and RequestId come straight from the
      // reply that was fired.
      m_command = command;
    }

    #endregion constructors

    #region properties

    /// <summary>
    /// returns the command this event arg is associated with
    /// </summary>
    public RequestReply Command
    {
      get
      {
        return (m_command);
      }
    }

    #endregion properties

    #region data members

    /// <summary>
    /// data backer of the Command property
    /// </summary>
    private RequestReply m_command;

    #endregion data members
  }
}
