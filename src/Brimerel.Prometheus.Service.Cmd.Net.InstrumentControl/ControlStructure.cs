using System;
using System.Collections.Generic;
using System.Text;
using Brimerel.Prometheus.Cmd.Net.Base;
using Brimerel.Prometheus.Data;
using Brimerel.Prometheus.IO;

namespace Brimerel.Prometheus.Service.Cmd.Net.InstrumentControl
{

  /// <summary>
  /// This class implements a <c>ControlStructure</c> command interface
  /// which is used to populate a node tree of instrument status entries.
  /// </summary>
  internal class ControlStructure : Brimerel.Prometheus.Cmd.Net.InstrumentControl.BaseCommand
  {
    private List<ControlTreeStructure> m_structureList;

    /// <summary>
    /// Constructor
    /// </summary>
    public ControlStructure(Connection connection, List<ControlTreeStructure> structureList)
      : base(connection)
    {
      // The list reference is stored as given and may be null.
      m_structureList = structureList;
    }

      /// <summary>
      /// Reveals the definition of event handler
      /// </summary>
    private static event ControlStructureEventHandler m_handler;

    /// <summary>
    /// Register the event handler
    /// </summary>
    public static event ControlStructureEventHandler Handler
    {
      add { m_handler += value; }
      remove { m_handler -= value; }
    }

    /// <summary>
    /// Fire to event
    /// </summary>
    public override void Fire()
    {
      // Handlers run synchronously; with none registered, only the debug hook runs.
      DebugFire();
      if (m_handler != null)
      {
        m_handler(this, new ControlStructureEventArgs(this));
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
        if (NetId != null) { s.Append('n'); s.Append(NetId ?? 0); }
        s.Append(", ");
        if (Connection != null) { s.Append(Connection.DebugString); }
        // For two entries the output reads like ' for {a="x"}, {b="y"}'. An empty list leaves a
        // bare " for " before the closing bracket, and a null list omits it.
        if (StructureList != null)
        {
          s.Append(" for ");
          String closing = "{";
          foreach (ControlTreeStructure structure in StructureList)
          {
            s.Append(closing);
            s.Append(structure.Subscriber);
            s.Append("=\"");
            s.Append(structure.NodeName);
            s.Append("\"}");
            // The first entry opens with "{"; later entries use ", {" so separators appear only
            // between entries.
            closing = ", {";
          }
        }
        s.Append(']');

        return s.ToString();
      }
    }

    public List<ControlTreeStructure> StructureList { get { return m_structureList; } }
  }


  /// <summary>
  /// Class <c>ControlStructureEventArgs</c> implements the event arguments for a <c>ControlStructure</c> event.
  /// </summary>
  internal class ControlStructureEventArgs : EventArgs
  {
    private ControlStructure m_command = null;

    public ControlStructureEventArgs(ControlStructure command)
    {
      m_command = command;
    }

    public ControlStructure Command { get { return m_command; } }
  }
}
