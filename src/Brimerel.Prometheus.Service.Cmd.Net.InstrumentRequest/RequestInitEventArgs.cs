namespace Brimerel.Prometheus.Service.Cmd.Net.InstrumentRequest
{
  using System;

  /// <summary>
  /// holds the event arguments for events of type <see cref="RequestInit"/>
  /// </summary>
  internal class RequestInitEventArgs : EventArgs
  {
    #region constructors

    /// <summary>
    /// constructor for <see cref="RequestInitEventArgs"/>
    /// </summary>
    /// <param name="command"></param>
    public RequestInitEventArgs(RequestInit command)
    {
      // Keeps a reference to the firing command, so InstrumentName and InstrumentVersion are read
      // from it rather than copied.
      m_command = command;
    }

    #endregion constructors

    #region properties

    /// <summary>
    /// return the command this event arg is associated with
    /// </summary>
    public RequestInit Command
    {
      get
      {
        return (m_command);
      }
    }

    #endregion properties

    #region data members

    /// <summary>
    /// data backer of the <see cref="Command"/> property
    /// </summary>
    private RequestInit m_command;

    #endregion data members
  }
}
