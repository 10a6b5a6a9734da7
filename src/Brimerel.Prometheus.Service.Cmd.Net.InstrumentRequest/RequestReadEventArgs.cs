namespace Brimerel.Prometheus.Service.Cmd.Net.InstrumentRequest
{
  using System;

  /// <summary>
  /// holds the event arguments for events of type <see cref="RequestRead"/>
  /// </summary>
  internal class RequestReadEventArgs : EventArgs
  {
    #region constructors

    /// <summary>
    /// constructor for <see cref="RequestReadEventArgs"/>
    /// </summary>
    /// <param name="command"></param>
    public RequestReadEventArgs(RequestRead command)
    {
      // Holds a reference to the firing command rather than a copy, so a handler reads the Path
      // given at construction.
      m_command = command;
    }

    #endregion constructors

    #region properties

    /// <summary>
    /// return the command this event arg is associated with
    /// </summary>
    public RequestRead Command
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
    private RequestRead m_command;

    #endregion data members
  }
}
