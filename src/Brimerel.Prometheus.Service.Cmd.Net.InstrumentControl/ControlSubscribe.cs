using System;
using System.Collections.Generic;
using System.Text;
using Brimerel.Prometheus.Cmd.Net.Base;
using Brimerel.Prometheus.Data;
using Brimerel.Prometheus.IO;

namespace Brimerel.Prometheus.Service.Cmd.Net.InstrumentControl
{

  /// <summary>
  /// This class implements a <c>ControlSubscribe</c> command interface
  /// which is used to submit an aperiodic sequence of controlling subscriber nodes.
  /// </summary>
  internal class ControlSubscribe : Brimerel.Prometheus.Cmd.Net.InstrumentControl.BaseCommand
  {
    /// <summary>
    /// The list is kept by reference, not copied, so later changes by the caller show in WatchList
    /// and in the debug text.
    /// </summary>
    private List<ControlTreeSubscriber> m_watchList;
    private CallerInfo m_callerInfo;

    /// <summary>
    /// Constructor
    /// </summary>
    public ControlSubscribe(Connection connection, List<ControlTreeSubscriber> watchList, CallerInfo callerInfo)
      : base(connection)
    {
      m_watchList = watchList;
      m_callerInfo = callerInfo;
    }

      /// <summary>
      /// Reveals the definition of event handler
      /// </summary>
    private static event ControlSubscribeEventHandler m_handler;

    /// <summary>
    /// Register the event handler
    /// </summary>
    public static event ControlSubscribeEventHandler Handler
    {
      // The handler is static: one registration receives every ControlSubscribe command from all
      // connections until it is removed.
      add { m_handler += value; }
      remove { m_handler -= value; }
    }

    /// <summary>
    /// Fire to event
    /// </summary>
    public override void Fire()
    {
      // Handlers run synchronously on the thread that calls Fire; with none registered the command
      // is only logged.
      DebugFire();
      if (m_handler != null)
      {
        m_handler(this, new ControlSubscribeEventArgs(this));
      }
    }

    /// <summary>
    /// Revealment does nothing.
    /// </summary>
    public override void Revealed() { }

    /// <summary>
    /// A description just for debugging purposes...
    /// </summary>
    public override string DebugDescription
    {
      get
      {
        StringBuilder s = new StringBuilder(256);
        s.Append(this.GetType().Name);
        s.Append('[');
        s.Append(Id);
        // NetId is nullable, so the "n" part appears only when it is set, e.g.
        // "ControlSubscribe[5n7, ...".
        if (NetId != null) { s.Append('n'); s.Append(NetId ?? 0); }
        s.Append(", ");
        if (Connection != null) { s.Append(Connection.DebugString); }
        if (WatchList != null)
        {
          s.Append(" for ");
          // Starts empty so ", " goes only between entries; an empty list leaves a bare " for "
          // before "]".
          String closing = string.Empty;
          foreach (ControlTreeSubscriber subscriber in WatchList)
          {
            s.Append(closing);
            s.Append(subscriber);
            closing = ", ";
          }
        }
        s.Append(']');

        return s.ToString();
      }
    }

    public List<ControlTreeSubscriber> WatchList { get { return m_watchList; } }
    public CallerInfo CallerInfo { get { return m_callerInfo; } }
  }


  /// <summary>
  /// Class <c>ControlSubscribeEventArgs</c> implements the event arguments for a <c>ControlSubscribe</c> event.
  /// </summary>
  internal class ControlSubscribeEventArgs : EventArgs
  {
    private ControlSubscribe m_command = null;

    public ControlSubscribeEventArgs(ControlSubscribe command)
    {
      m_command = command;
    }

    public ControlSubscribe Command { get { return m_command; } }
  }
}
