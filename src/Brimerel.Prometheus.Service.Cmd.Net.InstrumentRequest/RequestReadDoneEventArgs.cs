namespace Brimerel.Prometheus.Service.Cmd.Net.InstrumentRequest
{
  using System;

  /// <summary>
  /// holds the event arguments for events of type <see cref="RequestReadDone"/>
  /// </summary>
  internal class RequestReadDoneEventArgs : EventArgs
  {
    #region constructors

    /// <summary>
    /// constructor for <see cref="RequestReadDoneEventArgs"/>
    /// </summary>
    /// <param name="command"></param>
    public RequestReadDoneEventArgs(RequestReadDone command)
    {
      // Keeps a reference to the command, so all handlers share its Content array. A change made
      // by one handler is seen by the next.
      m_command = command;
    }

    #endregion constructors

    #region properties

    /// <summary>
    /// return the command this event arg is associated with
    /// </summary>
    public RequestReadDone Command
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
    private RequestReadDone m_command;

    #endregion data members
  }
}
