using System;
using System.Collections.Generic;
using System.Text;

using Brimerel.Prometheus.IO;
using Brimerel.Prometheus.Cmd;
using Brimerel.Prometheus.Cmd.Net.Base;
using Brimerel.Prometheus.Service.Core;
using Brimerel.Prometheus.Data;
using Brimerel.Prometheus.Cmd.Net.Urgent;

namespace Brimerel.Prometheus.Service.Cmd.Net.InstrumentControl
{
  /// <summary>
  /// This class implements the <c>ControlServer</c> class to control all the logic
  /// which hides in the instrument control protocols.
  /// </summary>
  internal class ControlServer : TcpServer
  {
    // A new incomming connection which isn't confirmed as an instrument yet.
    private Connection m_newCandidate = null;
    /// <summary>
    /// Command names and arguments are encoded with this; the lengths written into the execute
    /// frame are byte counts in this encoding, not character counts.
    /// </summary>
    private Encoding m_encoder = Brimerel.Prometheus.Cmd.ServiceCommand.Encoding;

    /// <summary>
    /// m_maxRequest is a static field, so it is already set when the constructor hands it to the
    /// interpreter.
    /// </summary>
    public ControlServer(global::Brimerel.Prometheus.Service.IO.IoNode ioNode, global::Brimerel.Prometheus.Service.Core.Server coreServer, int port)
      :base(ioNode, coreServer, port, "control")
    {
      StartServer(new ControlInterpreter(this, m_maxRequest), "ICS" + ioNode.RegistryId);
    }

    /// <summary>
    /// Iterates the old keys before clearing; clearing first would skip the disconnection events.
    /// Afterwards the dictionary holds exactly one entry, mapping the connection to itself.
    /// </summary>
    private void ReplaceConnection(Connection connection)
    {
      // Replacement means that, for all connections that have been connected before, a disconnection
      // event will be generated to facilitate further clean-up. After completion, the list of active
      // connections will be purged and re-populated with the single connection that we just took
      // over as our new single control connection. This behaviour will be extended once we have
      // support for multiple client connections.
      foreach (Connection conn in this.Connections.Keys)
      {
        this.IoNode.Enqueue(new DestroyConnection(conn));
      }
      this.Connections.Clear();
      this.Connections.Add(connection, connection);
    }

    #region Overrides of TcpServer
    /// <summary>
    /// Implements a callback which is called after a new connection has been accepted.
    /// </summary>
    /// <param name="connection">The newly established connection</param>
    protected override void NewDataConnection(Connection connection)
    {
      // Permit a maximum of a single unconfirmed candidate at a time. If a new candidate connects while
      // a previous challenge is open, the previous challenge will be terminated.
      if (m_newCandidate != null)
      {
        // Only one candidate is tracked, so the older one is dropped rather than kept waiting.
        this.IoNode.Enqueue(new DestroyConnection(m_newCandidate, "Instrument control connection candidate timed out."));
      }
      m_newCandidate = connection;
    }
    /// <summary>
    /// Check whether or not we have a new candidate whose initial message has been received so that
    /// we can discard it due to a protocol violation.
    /// </summary>
    /// <param name="actingConnection"></param>
    internal void TestForCandidateAction(Connection actingConnection)
    {
      // Clearing the field before destroying means the following lost-connection event is not
      // treated as a candidate loss and produces no second message.
      if ((m_newCandidate != null) && (m_newCandidate == actingConnection))
      {
        m_newCandidate = null;
        this.IoNode.Enqueue(new DestroyConnection(actingConnection, "Instrument control connection candidate doesn't follow connection protocol."));
      }
    }

    protected override void LostConnectionEvent(Object sender, LostConnectionEventArgs e)
    {
      // There are two cases to consider: 1) A previously promoted connection went down. The parent
      // class takes care of this case. 2) A candidate connection went down. In this case, we have
      // to handle the leftover here.
      if ((e!=null) && (e.Command!=null) && e.Command.Connection!=null)
      {
        // Connections that are neither the candidate nor promoted fall through to the base handler
        // only.
        Connection connection = e.Command.Connection;

        if (connection == m_newCandidate)
        {
          if (e.Command.ErrorDescription != null)
          {
            // An error description with a Normal class is raised to Error; other classes are kept
            // as they are.
            MessageClass messageClass = e.Command.MessageClass;
            this.CoreServer.Queue.Enqueue(new Brimerel.Prometheus.Cmd.Internal.TextMessage(connection, e.Command.ErrorDescription, (messageClass == MessageClass.Normal) ? MessageClass.Error : messageClass));
          }
          else
          {
            CoreServer.Queue.Enqueue(new Brimerel.Prometheus.Cmd.Internal.TextMessage(connection, "lost embryonic instrument control connection", MessageClass.Warning));
          }
          // Cleared after the message is queued, and before the base handler runs.
          m_newCandidate = null;
        }
      }
      // Call the parent event handler
      base.LostConnectionEvent(sender, e);
    }
    #endregion

    #region Protocol handler code
    /// <summary>
    /// The handlers are static events shared by every command of these types, so each handler below
    /// ignores connections this server does not own.
    /// </summary>
    protected override void AddServerHandler()
    {
      ControlInit.Handler        += new ControlInitEventHandler(ControlInitEvent);
      ControlSubscribe.Handler   += new ControlSubscribeEventHandler(ControlSubscribeEvent);
      ControlUnsubscribe.Handler += new ControlUnsubscribeEventHandler(ControlUnsubscribeEvent);
      ControlRequestContextMenu.Handler += new ControlRequestContextMenuEventHandler(ControlRequestContextMenuEvent);
      ControlExecuteContextItem.Handler += new ControlExecuteContextItemEventHandler(ControlExecuteContextItemEvent);
      ControlData.Handler        += new ControlDataEventHandler(ControlDataEvent);
    }

    protected override void RemoveServerHandler()
    {
      // Removal with a fresh delegate works because delegates compare equal by target and method.
      ControlInit.Handler -=        new ControlInitEventHandler(ControlInitEvent);
      ControlSubscribe.Handler -=   new ControlSubscribeEventHandler(ControlSubscribeEvent);
      ControlUnsubscribe.Handler -= new ControlUnsubscribeEventHandler(ControlUnsubscribeEvent);
      ControlRequestContextMenu.Handler -= new ControlRequestContextMenuEventHandler(ControlRequestContextMenuEvent);
      ControlExecuteContextItem.Handler -= new ControlExecuteContextItemEventHandler(ControlExecuteContextItemEvent);
      ControlData.Handler -=        new ControlDataEventHandler(ControlDataEvent);
    }

    private void ControlInitEvent(Object sender, ControlInitEventArgs e)
    {
      if (e == null) { return; }
      ControlInit command = e.Command;

      Connection connection = command.Connection;
      if (connection==null) { return; }

      //Since we're disjoint here, connection can't be blacklisted.
      if (this.Connections.ContainsKey(connection))
      {
        // An init from an already promoted connection is a protocol violation. An init from a
        // connection that is neither promoted nor the candidate is silently ignored.
        this.IoNode.Enqueue(new DestroyConnection(connection, "Client doesn't follow connection protocol."));
        return;
      }
      else if (connection == m_newCandidate)
      {
        // Order matters here. The candidate field is cleared before ReplaceConnection, so
        // destroying the old controller cannot touch the new one. The count passed below is
        // therefore always 1.
        connection.Initialized = true;
        m_newCandidate = null;

        // Since we might be taking over a pre-existing connection, act accordingly.
        ReplaceConnection(connection);

        CoreServer.Queue.Enqueue(new CoreInstrumentVerification(connection, command.InstrumentName, command.InstrumentVersion,
                                                                this.CoreServer, this, this.Connections.Count));
      }
    }
    private void ControlSubscribeEvent(Object sender, ControlSubscribeEventArgs e)
    {
      // Please note that we completely ignore the WatchList's type id... Internally, 64 bit is being
      // used here because it can adapt well to small systems and more complex systems.
      // If you decide to implement another 32 bit compatibility mode in the front-end code, you
      // should take a look at how that works out, as all front-end code doesn't seem to be 
      // exactly prepared to deal with it at this time (there's actually hard-wired 64 bit code in
      // various places here and there).
      if (e == null) { return; }
      ControlSubscribe command = e.Command;

      Connection connection = command.Connection;
      if (connection == null) { return; }

      // Mitigate clients trying to be oversmart...
      if (!this.Connections.ContainsKey(connection))
      {
        return;
      }
      if (connection.Initialized == false)
      {
        // Only the promoted connection gets this far. Candidates and strangers have already
        // returned.
        this.IoNode.Enqueue(new DestroyConnection(connection, "Client doesn't follow connection protocol."));
      }

      // Send the watchlist request; this is a 64 bit version only so far...
      // All instrument control protocol commands are 4-character codes.
      byte[] dataToSend = new byte[4 + 8 + 8 + 4 + command.WatchList.Count * (4 + 8)];
      // Write magic code to stack
      byte[] intBytes = BitConverter.GetBytes(0x73627553u);
      // Frame layout is in host byte order (BitConverter): code at 0, 8-byte length at 4, 8-byte
      // id at 12, 4-byte count at 20, then 12-byte entries from 24. With two entries the frame is
      // 48 bytes and the length field holds 36.
      System.Array.Copy(intBytes, dataToSend, intBytes.Length);
      // Write message content length to stack (structure size minus 12...)
      intBytes = BitConverter.GetBytes(dataToSend.LongLength - 12L);
      System.Array.Copy(intBytes, 0, dataToSend, 4, intBytes.Length);
      // Write ID to stack
      intBytes = BitConverter.GetBytes(command.NetId ?? command.Id);
      System.Array.Copy(intBytes, 0, dataToSend, 12, intBytes.Length);

      // Build the watchlist.
      intBytes = BitConverter.GetBytes(command.WatchList.Count);
      System.Array.Copy(intBytes, 0, dataToSend, 20, intBytes.Length);
      StringBuilder watchlist = new StringBuilder("Subscribing for ", 128);
      Int32 i = 24;
      foreach (Data.ControlTreeSubscriber subscriber in command.WatchList)
      {
        watchlist.Append(subscriber); watchlist.Append(", ");
        // Each entry is a 4-byte subscriber followed by an 8-byte node; i advances 12 per entry.
        intBytes = BitConverter.GetBytes((UInt32)subscriber.Subscriber);
        System.Array.Copy(intBytes, 0, dataToSend, i, intBytes.Length);
        intBytes = BitConverter.GetBytes((UInt64)subscriber.Node);
        System.Array.Copy(intBytes, 0, dataToSend, i + 4, intBytes.Length);
        i += 12;
      }
      // Strips the trailing ", ". With an empty list the text stays just the prefix and the frame
      // is 24 bytes with a count of 0.
      if (command.WatchList.Count > 0) { watchlist.Length -= 2; }
      // Send watchlist sequence to instrument
      this.IoNode.Enqueue(new SendNetworkData(dataToSend, command));

      // Message to core...
      Brimerel.Prometheus.Cmd.Internal.TextMessage core = new Brimerel.Prometheus.Cmd.Internal.TextMessage(connection, watchlist.ToString(), MessageClass.Normal);
      if (command.CallerInfo != null) core.CallerInfo = command.CallerInfo;
      this.CoreServer.Queue.Enqueue(core);
    }

    private void ControlUnsubscribeEvent(Object sender, ControlUnsubscribeEventArgs e)
    {
      // Please note that we completely ignore the WatchList's type id... Internally, 64 bit is being
      // used here because it can adapt well to small systems and more complex systems.
      // If you decide to implement another 32 bit compatibility mode in the front-end code, you
      // should take a look at how that works out, as all front-end code doesn't seem to be 
      // exactly prepared to deal with it at this time (there's actually hard-wired 64 bit code in
      // various places here and there).
      if (e == null) { return; }
      ControlUnsubscribe command = e.Command;

      Connection connection = command.Connection;
      if (connection == null) { return; }

      // Mitigate clients trying to be oversmart...
      if (!this.Connections.ContainsKey(connection))
      {
        return;
      }
      if (connection.Initialized == false)
      {
        this.IoNode.Enqueue(new DestroyConnection(connection, "Client doesn't follow connection protocol."));
      }

      // Send the watchlist request; this is a 64 bit version only so far...
      // All instrument control protocol commands are 4-character codes.
      byte[] dataToSend = new byte[4 + 8 + 8 + 4 + command.WatchList.Count * (4 + 8)];
      // Write magic code to stack
      byte[] intBytes = BitConverter.GetBytes(0x75536E55u);
      // Same layout as the subscribe frame; only the leading code and the log text differ.
      System.Array.Copy(intBytes, dataToSend, intBytes.Length);
      // Write message content length to stack (structure size minus 12...)
      intBytes = BitConverter.GetBytes(dataToSend.LongLength - 12L);
      System.Array.Copy(intBytes, 0, dataToSend, 4, intBytes.Length);
      // Write ID to stack
      intBytes = BitConverter.GetBytes(command.NetId ?? command.Id);
      System.Array.Copy(intBytes, 0, dataToSend, 12, intBytes.Length);

      // Build the watchlist.
      intBytes = BitConverter.GetBytes(command.WatchList.Count);
      System.Array.Copy(intBytes, 0, dataToSend, 20, intBytes.Length);
      StringBuilder watchlist = new StringBuilder("Unsubscribing from ", 128);
      Int32 i = 24;
      foreach (Data.ControlTreeSubscriber subscriber in command.WatchList)
      {
        watchlist.Append(subscriber); watchlist.Append(", ");
        intBytes = BitConverter.GetBytes((UInt32)subscriber.Subscriber);
        System.Array.Copy(intBytes, 0, dataToSend, i, intBytes.Length);
        intBytes = BitConverter.GetBytes((UInt64)subscriber.Node);
        System.Array.Copy(intBytes, 0, dataToSend, i + 4, intBytes.Length);
        i += 12;
      }
      if (command.WatchList.Count > 0) { watchlist.Length -= 2; }
      // Send watchlist sequence to instrument
      this.IoNode.Enqueue(new SendNetworkData(dataToSend, command));

      // Message to core...
      Brimerel.Prometheus.Cmd.Internal.TextMessage core = new Brimerel.Prometheus.Cmd.Internal.TextMessage(connection, watchlist.ToString(), MessageClass.Normal);
      if (command.CallerInfo != null) core.CallerInfo = command.CallerInfo;
      this.CoreServer.Queue.Enqueue(core);
    }

    private void ControlRequestContextMenuEvent(Object sender, ControlRequestContextMenuEventArgs e)
    {
      if (e == null) { return; }
      ControlRequestContextMenu command = e.Command;

      Connection connection = command.Connection;
      if (connection == null) { return; }

      // Mitigate clients trying to be oversmart...
      if (!this.Connections.ContainsKey(connection))
      {
        return;
      }
      if (connection.Initialized == false)
      {
        this.IoNode.Enqueue(new DestroyConnection(connection, "Client doesn't follow connection protocol."));
      }

      // Send the context menu; this is a 64 bit version only so far...
      // All instrument control protocol commands are 4-character codes.
      byte[] dataToSend = new byte[4 + 4 + 4 + 8 + 4 + 8];
      // Write magic code to stack
      byte[] intBytes = BitConverter.GetBytes(0x476E6F43u);
      // Fixed 32-byte frame: code at 0, length at 4 (value 20), id at 12, subscriber at 20, node
      // at 24.
      System.Array.Copy(intBytes, dataToSend, intBytes.Length);
      // Write message content length to stack (structure size minus 12...)
      intBytes = BitConverter.GetBytes(dataToSend.LongLength - 12L);
      System.Array.Copy(intBytes, 0, dataToSend, 4, intBytes.Length);
      // Write ID to stack
      intBytes = BitConverter.GetBytes(command.NetId ?? command.Id);
      System.Array.Copy(intBytes, 0, dataToSend, 12, intBytes.Length);
      // Write subscriber data to stack
      intBytes = BitConverter.GetBytes((UInt32)command.Subscriber.Subscriber);
      System.Array.Copy(intBytes, 0, dataToSend, 20, intBytes.Length);
      intBytes = BitConverter.GetBytes((UInt64)command.Subscriber.Node);
      System.Array.Copy(intBytes, 0, dataToSend, 24, intBytes.Length);

      this.IoNode.Enqueue(new SendNetworkData(dataToSend, command));

      // Message to core...
      Brimerel.Prometheus.Cmd.Internal.TextMessage core = new Brimerel.Prometheus.Cmd.Internal.TextMessage(connection, "Requesting context menu for " + command.Subscriber.ToString(), MessageClass.Normal);
      if (command.CallerInfo != null) core.CallerInfo = command.CallerInfo;
      this.CoreServer.Queue.Enqueue(core);
    }

    /// <summary>
    /// Requires maxLength &gt;= endLength + 5, and source must not be null. It keeps the first
    /// maxLength - endLength - 5 characters, adds " ... ", then the last endLength. For (500, 420)
    /// that is 75 + 5 + 420 = 500 characters; for (120, 0) it is 115 characters plus " ... ".
    /// </summary>
    private String ShrinkString(String source, Int32 maxLength, Int32 endLength)
    {
      if (source.Length > maxLength)
      {
        StringBuilder sb = new StringBuilder(maxLength);
        sb.Append(source, 0, maxLength - endLength - 5);
        sb.Append(" ... ");
        if (endLength > 0)
        {
          sb.Append(source, source.Length - endLength, endLength);
        }
        return sb.ToString();
      }
      return source;
    }
    private string PrettyprintNodeCommand(ControlTreeSubscriber subscriber, String commandName, String commandArgument,
                                          PropagationContext propagationContext, out MessageClass msgClass)
    {
      // Builds the class for the core log message. Specific commands below override the base class
      // but always keep the urgency bits.
      MessageClass urgent = (propagationContext.UiRelatedOperation) ? MessageClass.UiUrgencyMask : MessageClass.Normal;

      // Incorporate any message class override (usually UI urgency only)
      urgent |= (propagationContext.PreferredMessageClass ?? 0) & ~(MessageClass.UiUrgencyMask - 1);
      // Without a preferred class the base is Warning.
      msgClass = (propagationContext.PreferredMessageClass ?? MessageClass.Warning) | urgent;


      const int maxLength = 4000;
      const int endLength = 500;
      // Unmatched commands under any node fall out of the switches to the generic text at the end,
      // keeping the class computed above.
      if (subscriber.Node == ControlTreeHandle.VirtualInstrument)
      {
        switch (commandName.ToLowerInvariant())
        {
          case "initialize":
            return "Initializing instrument";

          case "startrun":
            return "Starting acquisition";

          case "stoprun":
            msgClass = MessageClass.Error | urgent;
            return "Stopping acquisition";

          case "instrumenthasstopped":
            return "Informing instrument about a stopped device of type " + commandArgument;

          case "changeoperatingmode":
          case "changeoperationmode":
            // Only codes 1 to 3 are named. Any other value is shown as received.
            switch (commandArgument)
            {
              case "1": commandArgument = "On"; break;
              case "2": commandArgument = "Off"; break;
              case "3": commandArgument = "Standby"; break;
            }
            return "Assuming new operating mode " + commandArgument;

          case "prepareforrun":
            return "Preparing next acquisition with: " + ShrinkString(commandArgument, 500, 420);
        }
      }
      else if (subscriber.Node == ControlTreeHandle.Procedures)
      {
        // The default branch means procedure commands never reach the generic text.
        switch (commandName.ToLowerInvariant())
        {
          case "pause":
            return "Pausing current procedure";

          case "resume":
            return "Resuming current procedure";

          case "stop":
            msgClass = MessageClass.Error | urgent;
            return "Stopping current procedure";

          case "currentuser":
            return "Informing instrument about the current data system user " + commandArgument;

          default:
            return "Starting procedure " + commandName + "(" + commandArgument + ")";
        }
      }
      else if (subscriber.Node == ControlTreeHandle.Acquisition)
      {
        switch (commandName.ToLowerInvariant())
        {
          case "mode":
            return "Assuming mode " + commandArgument;

          case "start":
            return "Starting acquisition using method: " + ShrinkString(commandArgument, 500, 420);

          case "pause":
            return "Pausing acquisition";

          case "resume":
            return "Resuming acquisition";

          case "stop":
            msgClass = MessageClass.Error | urgent;
            return "Stopping acquisition";
        }
      }
      else if (subscriber.Node == ControlTreeHandle.TuneFile)
      {
        switch (commandName.ToLowerInvariant())
        {
          case "load": return "Loading tunefile " + commandArgument;
          case "save":
            if (String.IsNullOrEmpty(commandArgument)) { return "Saving current tunefile"; }
            else return "Saving values in tunefile " + commandArgument;
        }
      }
      else if (subscriber.Node == ControlTreeHandle.MethodValidation)
      {
        msgClass = MessageClass.Normal | urgent;
        if (commandName.Equals("Method", StringComparison.InvariantCultureIgnoreCase))
        {
          return "Validating on instrument: " + ShrinkString(commandArgument, 120, 0);
        }
      }
      else if (subscriber.Node == ControlTreeHandle.Version)
      {
        msgClass = MessageClass.Normal | urgent;
      }

      // Caps at 4000 characters: 3495 from the start, " ... ", then the last 500.
      commandArgument = ShrinkString(commandArgument, maxLength, endLength);

      // Falls back from the known handle name, to the context's node name, to the hex handle
      // value.
      String node = subscriber.Node.GetKnownName() ?? propagationContext.NodeName ?? "node 0x" + ((UInt64)subscriber.Node).ToString("X");
      // This is an exact, case-sensitive match, unlike the lowercased switches above.
      if (commandName == "Set")
      {
        return "Setting instrument value " + node + " to " + commandArgument;
      }

      return "Calling function of " + node + ": " + commandName + "(" + commandArgument + ")";
    }
    private void ControlExecuteContextItemEvent(Object sender, ControlExecuteContextItemEventArgs e)
    {
      // Please note that we completely ignore the ContextItem's type id... Internally, 64 bit is being
      // used here because it can adapt well to small systems and more complex systems.
      // If you decide to implement another 32 bit compatibility mode in the front-end code, you
      // should take a look at how that works out, as all front-end code doesn't seem to be 
      // exactly prepared to deal with it at this time (there's actually hard-wired 64 bit code in
      // various places here and there).
      if (e == null) { return; }
      ControlExecuteContextItem command = e.Command;

      Connection connection = command.Connection;
      if (connection == null) { return; }

      // Mitigate clients trying to be oversmart...
      if (!this.Connections.ContainsKey(connection))
      {
        return;
      }
      if (connection.Initialized == false)
      {
        this.IoNode.Enqueue(new DestroyConnection(connection, "Client doesn't follow connection protocol."));
      }

      // Decode strings for transfer
      String name = command.ContextItem.Name;
      // A missing argument is sent as zero bytes, and the empty string keeps ShrinkString from
      // failing later.
      String arg = command.Argument ?? "";
      Byte[] nameBytes = m_encoder.GetBytes(name);
      Byte[] argBytes = m_encoder.GetBytes(arg);

      // Send an 'execute context item' request; this is a 64 bit version only so far...
      // All instrument control protocol commands are 4-character codes.
      Byte[] dataToSend = new Byte[4 + 4 + 4 + 8 + 4 + 8 + 4 + nameBytes.Length + 4 + argBytes.Length];

      // Write magic code to stack
      Byte[] intBytes = BitConverter.GetBytes(0x456E6F43u);
      System.Array.Copy(intBytes, dataToSend, intBytes.Length);
      // Write message content length to stack (structure size minus 12...)
      intBytes = BitConverter.GetBytes(dataToSend.LongLength - 12L);
      System.Array.Copy(intBytes, 0, dataToSend, 4, intBytes.Length);
      // Write ID to stack
      intBytes = BitConverter.GetBytes(command.NetId ?? command.Id);
      System.Array.Copy(intBytes, 0, dataToSend, 12, intBytes.Length);
      // Write subscriber data to stack
      intBytes = BitConverter.GetBytes((UInt32)command.Subscriber.Subscriber);
      System.Array.Copy(intBytes, 0, dataToSend, 20, intBytes.Length);
      intBytes = BitConverter.GetBytes((UInt64)command.Subscriber.Node);
      System.Array.Copy(intBytes, 0, dataToSend, 24, intBytes.Length);
      // Context Item's content
      intBytes = BitConverter.GetBytes(nameBytes.Length);
      // The name length sits at 32 and the name at 36. The arg length follows the name, and the
      // arg follows that; both offsets shift with the name's byte count.
      System.Array.Copy(intBytes, 0, dataToSend, 32, intBytes.Length);
      intBytes = nameBytes;
      System.Array.Copy(intBytes, 0, dataToSend, 36, intBytes.Length);
      intBytes = BitConverter.GetBytes(argBytes.Length);
      System.Array.Copy(intBytes, 0, dataToSend, 36 + nameBytes.Length, intBytes.Length);
      intBytes = argBytes;
      System.Array.Copy(intBytes, 0, dataToSend, 40 + nameBytes.Length, intBytes.Length);

      // Send to instrument
      this.IoNode.Enqueue(new SendNetworkData(dataToSend, command));

      MessageClass msgClass;
      String message = PrettyprintNodeCommand(command.Subscriber, name, arg, command.PropagationContext, out msgClass);
      // Message to core...
      Brimerel.Prometheus.Cmd.Internal.TextMessage core = new Brimerel.Prometheus.Cmd.Internal.TextMessage(connection, message, msgClass);

      // Unlike the other handlers, this always sets CallerInfo, falling back to the current one.
      core.CallerInfo = command.CallerInfo ?? CallerInfo.Current;
      this.CoreServer.Queue.Enqueue(core);
    }
    private void ControlDataEvent(Object sender, ControlDataEventArgs e)
    {
      if (e == null) { return; }
      ControlData command = e.Command;

      Connection connection = command.Connection;
      if (connection == null) { return; }

      // Should we receive data prior to any initialisation input, we'd have some candidate state accepted.
      // If this condition holds, we'll accept this very first incoming dataset immediately.
      if ((!this.Connections.ContainsKey(connection)) && (m_newCandidate != connection))
      {
        return;
      }
      this.CoreServer.Queue.Enqueue(command.Command);
    }
    #endregion

    /// <summary>
    /// 4 * 1024 * 1024 = 4194304 bytes, handed to the interpreter as its request limit.
    /// </summary>
    private static readonly Int64 m_maxRequest = 4 * 1024 * 1024;
  }
}
