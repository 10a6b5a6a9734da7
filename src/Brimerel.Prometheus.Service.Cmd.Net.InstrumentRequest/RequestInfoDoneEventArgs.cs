namespace Brimerel.Prometheus.Service.Cmd.Net.InstrumentRequest
{
  using System;

  /// <summary>
  /// holds the event arguments for events of type <see cref="RequestInfoDone"/>
  /// </summary>
  internal class RequestInfoDoneEventArgs : EventArgs
  {
    #region constructors

    /// <summary>
    /// constructor for <see cref="RequestInfoDoneEventArgs"/>
    /// </summary>
    /// <param name="command"></param>
    public RequestInfoDoneEventArgs(RequestInfoDone command)
    {
      // Holds a reference to the command itself, so handlers read the same Reply and RequestId
      // that the firing command carries.
      m_command = command;
    }

    #endregion constructors

    #region properties

    /// <summary>
    /// return the command this event arg is associated with
    /// </summary>
    public RequestInfoDone Command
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
    private RequestInfoDone m_command;

    #endregion data members
  }
}
