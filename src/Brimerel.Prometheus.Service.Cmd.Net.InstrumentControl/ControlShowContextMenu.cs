using System;
using System.Collections.Generic;
using System.Text;
using Brimerel.Prometheus.Cmd.Net.Base;
using Brimerel.Prometheus.Data;
using Brimerel.Prometheus.IO;

namespace Brimerel.Prometheus.Service.Cmd.Net.InstrumentControl
{

  /// <summary>
  /// This class implements a <c>ControlShowContextMenu</c> command interface
  /// which is used to populate a content popup menu on the user interface.
  /// </summary>
  internal class ControlShowContextMenu : Brimerel.Prometheus.Cmd.Net.InstrumentControl.BaseCommand
  {
    /// <summary>
    /// The command holds these references as given; the list is not copied.
    /// </summary>
    private ControlTreeSubscriber m_subscriber;
    private List<ControlTreeContextItem> m_contextList;

    /// <summary>
    /// Constructor
    /// </summary>
    public ControlShowContextMenu(Connection connection, ControlTreeSubscriber subscriber, List<ControlTreeContextItem> contextList)
      : base(connection)
    {
      this.m_subscriber = subscriber;
      m_contextList = contextList;
    }

      /// <summary>
      /// Reveals the definition of event handler
      /// </summary>
    private static event ControlShowContextMenuEventHandler m_handler;

    /// <summary>
    /// Register the event handler
    /// </summary>
    public static event ControlShowContextMenuEventHandler Handler
    {
      add { m_handler += value; }
      remove { m_handler -= value; }
    }

    /// <summary>
    /// Fire to event
    /// </summary>
    public override void Fire()
    {
      // Handlers run synchronously on the calling thread, each time with fresh event args. Without
      // any handler, only the debug hook runs.
      DebugFire();
      if (m_handler != null)
      {
        m_handler(this, new ControlShowContextMenuEventArgs(this));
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
        // The output looks like "ControlShowContextMenu[7n12, <connection> for <subscriber> with 3
        // elements]". The "n" part appears only when NetId is set.
        if (NetId != null) { s.Append('n'); s.Append(NetId ?? 0); }
        s.Append(", ");
        if (Connection != null) { s.Append(Connection.DebugString); }
        s.Append(" for ");
        s.Append(Subscriber);
        // A null list omits the element count; an empty list prints "with 0 elements".
        if (ContextList != null) { s.Append(" with "); s.Append(ContextList.Count); s.Append(" elements"); }
        s.Append(']');

        return s.ToString();
      }
    }

    public ControlTreeSubscriber Subscriber { get { return m_subscriber; } }
    public List<ControlTreeContextItem> ContextList { get { return m_contextList; } }
  }


  /// <summary>
  /// Class <c>ControlShowContextMenuEventArgs</c> implements the event arguments for a <c>ControlShowContextMenu</c> event.
  /// </summary>
  internal class ControlShowContextMenuEventArgs : EventArgs
  {
    private ControlShowContextMenu m_command = null;

    public ControlShowContextMenuEventArgs(ControlShowContextMenu command)
    {
      m_command = command;
    }

    public ControlShowContextMenu Command { get { return m_command; } }
  }
}
