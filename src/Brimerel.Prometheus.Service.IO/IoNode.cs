/*
 * Runs one dedicated communication thread per instrument, which executes queued commands and
 * reacts to completed socket and DNS operations. Commands posted through Enqueue land in a
 * CommandQueue whose change callback sets an auto-reset event. The thread's wait loop wakes on
 * that event, on the kill event set by Stop, or on any registered pending wait handle. The command
 * handlers are static events subscribed by every running IoNode, so each handler first checks
 * ownership by registry id or by known connection. Connection requests pass through the
 * DnsConnection; its DnsResolved result, or an accepted TCP client, becomes a registered
 * Connection that the requester learns of via EstablishedConnection.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using Brimerel.Prometheus.Cmd.Net.Urgent;
using Brimerel.Prometheus.Cmd.Net.Base;
using Brimerel.Prometheus.Cmd.Internal;
using Brimerel.Prometheus.Cmd.Control;
using Brimerel.Prometheus.Cmd;
using Brimerel.Prometheus.Data;
using Brimerel.Prometheus.IO;
using Brimerel.Prometheus.Service.Cmd.Net.Base;

namespace Brimerel.Prometheus.Service.IO
{
   public class IoNode : IIoNode, IOrigin
   {
      /// <summary>
      /// Everything the thread uses is built before the thread starts. The DnsConnection is
      /// registered in both dictionaries so that its socket resolves to it when one of its lookup
      /// handles fires. The "created" message is queued before the thread's own "started" message.
      /// </summary>
      public IoNode(CommandQueue frontendQueue, int registryId, string registryName, string instrumentName)
      {
         m_registryId = registryId;
         m_registryName = registryName;
         m_instrumentName = instrumentName;
         m_killEvent = new ManualResetEvent(false);
         m_queueEvent = new EventWaitHandle(false, EventResetMode.AutoReset); // reset automatically the state
         m_dictEventSocket = new Dictionary<WaitHandle, Socket>(101);
         m_dictSocketConnection = new Dictionary<Socket, Connection>(101);
         m_dictConnection = new Dictionary<Connection, Connection>(101);
         m_queue = new CommandQueue(QueueChanged);
         FrontendQueue = frontendQueue;
         m_dnsConnection = new DnsConnection(this, m_queue);
         // add the socket to "listen" for datagrams
         m_dictSocketConnection.Add(m_dnsConnection.Socket, m_dnsConnection);
         m_dictConnection.Add(m_dnsConnection, m_dnsConnection);
         // create communication thread
         ThreadStart threadStart = new ThreadStart(this.Server);
         m_thread = new Thread(threadStart);
         m_thread.Name = "NetCom" + registryId;
         // As a background thread it does not keep the process alive; Stop is the orderly way to
         // end it.
         m_thread.IsBackground = true;
         m_thread.Priority = ThreadPriority.Highest;
         // give us final rendez-vous with system
         frontendQueue.Enqueue(new TextMessage(this,
            "IoNode for " + InstrumentName + " created", MessageClass.INFO));
         m_thread.Start();
      } // Ctor

      protected CommandQueue FrontendQueue
      {
         get { return m_frontendQueue; }
         set { m_frontendQueue = value; }
      }

      public void SendToFrontend(ServiceCommand command)
      {
         FrontendQueue.Enqueue(command);
      }

      public void Enqueue(ServiceCommand command)
      {
         m_queue.Enqueue(command);
      }

      /// <summary>
      /// Signals the kill event and waits for the thread's teardown. When called on the
      /// communication thread itself it only signals, since that thread cannot join itself.
      /// </summary>
      public void Stop() // called from somewhere to stop the communication
      {
         m_killEvent.Set();
         if (Thread.CurrentThread != m_thread)
            m_thread.Join();
      }

      /// <summary>
      /// Change callback of m_queue. Because m_queueEvent is auto-reset, several enqueues before
      /// the thread wakes cause a single wake-up, and that wake-up drains the whole queue.
      /// </summary>
      private void QueueChanged()
      {
         m_queueEvent.Set();
      }

      /// <summary>
      /// Thread body. The handlers are subscribed here, so commands fired in this loop reach them
      /// on this thread. Each iteration rebuilds the wait array from the current pending handles,
      /// waits and dispatches. After the kill event, every connection is disposed and the handlers
      /// are removed.
      /// </summary>
      private void Server()
      {
         CreateConnection.Handler += new CreateConnectionEventHandler(CreateConnectionEvent);
         DestroyConnection.Handler += new DestroyConnectionEventHandler(DestroyConnectionEvent);
         DnsResolved.Handler += new DnsResolvedEventHandler(DnsResolvedEvent);
         TcpClientAdded.Handler += new TcpClientAddedEventHandler(TcpClientAddedEvent);
         SendNetworkData.Handler += new SendNetworkDataEventHandler(SendNetworkDataEvent);
         FrontendQueue.Enqueue(new TextMessage(this, "communication thread " +
            Thread.CurrentThread.ManagedThreadId + " started", MessageClass.INFO));
         // do the wait loop
         WaitHandle[] waitArray;
         bool stop = false;
         int turn = 0;
         while (!stop)
         {
            // complete the list of handles to wait for; WaitAny takes 64 handles at most, so beyond
            // that the pending operations take turns, 62 at a time, each turn waiting 10 ms at most
            WaitHandle[] pending = new WaitHandle[m_dictEventSocket.Count];
            m_dictEventSocket.Keys.CopyTo(pending, 0);
            waitArray = new WaitHandle[2 + Math.Min(pending.Length, 62)];
            waitArray[0] = m_killEvent;
            waitArray[1] = m_queueEvent;
            for (int i = 2; i < waitArray.Length; i++)
            {
               // Example with 70 pending handles: the first pass waits on pending[0..61] and turn
               // becomes 62; the next pass waits on pending[62..69] and pending[0..53], and turn
               // becomes 54. With no pending handles this loop never runs, so the modulo by zero
               // is not reached.
               waitArray[i] = pending[(turn + i - 2) % pending.Length];
            }
            turn = (pending.Length > 62) ? (turn + 62) % pending.Length : 0;
            // and let us wait
            int index = WaitHandle.WaitAny(waitArray, (pending.Length > 62) ? 10 : Timeout.Infinite);
            switch (index)
            {
               case 0:
                  stop = true;
                  break;
               case 1:
                  // queue changed
                  foreach (Command command in m_queue.DequeueAll())
                  {
                     command.Fire();
                     command.Revealed();
                  }
                  break;

               // Only reachable with more than 62 pending handles, when the 10 ms wait lapses so
               // the next batch can be checked.
               case WaitHandle.WaitTimeout:
                  break;
               default:
                  {
                     // The signalled handle maps to its socket and the socket maps to its
                     // Connection, which handles the completion. A handle that was removed
                     // meanwhile, or that has no connection, is ignored.
                     WaitHandle handle = waitArray[index];
                     Socket socket = null;
                     // get Connection object that can react on this socket operation
                     Connection connection = null;
                     if (handle != null && m_dictEventSocket.TryGetValue(handle, out socket) &&
                        socket != null)
                     {
                        m_dictSocketConnection.TryGetValue(socket, out connection);
                     }
                     if (connection != null)
                     {
                        connection.PendingCompleted(handle);
                     }
                  }
                  break;
            } // switch
         } // otherwise way of terminating
         // Teardown disposes every connection registered by socket, including the DnsConnection.
         // The handlers can be removed with new delegate instances because delegates compare equal
         // by target and method.
         m_dictEventSocket.Clear();
         m_dictConnection.Clear();
         foreach (Connection connection in m_dictSocketConnection.Values)
         {
            connection.Dispose();
         }
         m_queue.Clear();
         CreateConnection.Handler -= new CreateConnectionEventHandler(CreateConnectionEvent);
         DestroyConnection.Handler -= new DestroyConnectionEventHandler(DestroyConnectionEvent);
         DnsResolved.Handler -= new DnsResolvedEventHandler(DnsResolvedEvent);
         TcpClientAdded.Handler -= new TcpClientAddedEventHandler(TcpClientAddedEvent);
         SendNetworkData.Handler -= new SendNetworkDataEventHandler(SendNetworkDataEvent);
         FrontendQueue.Enqueue(new TextMessage(this, "communication thread stopped", MessageClass.WARNING));
      }

      public int RegistryId
      {
         get { return m_registryId; }
      }

      public string RegistryName
      {
         get { return m_registryName; }
      }

      public string InstrumentName
      {
         get { return m_instrumentName; }
         set { m_instrumentName = value; }
      }

      /// <summary>
      /// Dictionary.Add throws if the handle is already registered, so each pending operation
      /// registers its handle once and removes it when done.
      /// </summary>
      public void AddPendingConnection(WaitHandle handle, Socket socket)
      {
         m_dictEventSocket.Add(handle, socket);
      }

      /// <summary>
      /// Removing an unknown handle is a no-op.
      /// </summary>
      public void RemovePendingConnection(WaitHandle handle)
      {
         m_dictEventSocket.Remove(handle);
      }

      /// <summary>
      /// Only requests from this registry are taken, and all of them start with address resolution
      /// in the DnsConnection.
      /// </summary>
      private void CreateConnectionEvent(object sender, CreateConnectionEventArgs e)
      {
         CreateConnection createConnection = e.Command;
         if (createConnection.Origin.RegistryId != RegistryId)
         {
            return;
         }
         m_dnsConnection.Enqueue(createConnection);
      }

      /// <summary>
      /// Connections this node does not own are ignored. The socket entry is removed in a guarded
      /// block, so a failing removal (a null socket key, for instance) still lets the connection be
      /// dropped and disposed with the command's error text and class.
      /// </summary>
      private void DestroyConnectionEvent(object sender, DestroyConnectionEventArgs e)
      {
         if (m_dictConnection.ContainsKey(e.Command.Connection))
         {
            try
            {
               m_dictSocketConnection.Remove(e.Command.Connection.Socket);
            }
            catch
            {
            }
            m_dictConnection.Remove(e.Command.Connection);
            e.Command.Connection.Dispose(e.Command.ErrorDescription, e.Command.MessageClass);
         }
      }

      /// <summary>
      /// Data for a connection this node does not own is dropped.
      /// </summary>
      private void SendNetworkDataEvent(object sender, SendNetworkDataEventArgs e)
      {
         SendNetworkData sendNetworkData = e.Command;
         Connection connection = sendNetworkData.Connection;
         if (!m_dictConnection.ContainsKey(connection))
         {
            return;
         }
         connection.Enqueue(sendNetworkData);
      }

      /// <summary>
      /// Posts an INFO line such as "new &lt;name&gt; client
      /// connection[&lt;local&gt;-&gt;&lt;remote&gt;]" to the frontend, attributed to the
      /// connection's controller.
      /// </summary>
      private void DumpNewConnection(Connection connection, string name)
      {
         StringBuilder builder = new StringBuilder(512);
         builder.Append("new ");
         builder.Append(name);
         builder.Append(connection.IsServer ? " server" : " client");
         builder.Append(" connection[");
         builder.Append(connection.MyEndpoint);
         builder.Append("->");
         builder.Append(connection.RemoteEndpoint);
         builder.Append(']');
         m_frontendQueue.Enqueue(new TextMessage(connection.Controller, builder.ToString(), MessageClass.INFO));
      }

      /// <summary>
      /// Turns a finished lookup into a client Connection. An error description, such as the abort
      /// sent when the DnsConnection is disposed, or a missing endpoint is reported to the
      /// request's reply queue as a failed EstablishedConnection. The address named is the local
      /// one if MyEndPoint is null, and the remote one otherwise.
      /// </summary>
      private void DnsResolvedEvent(object sender, DnsResolvedEventArgs e)
      {
         DnsResolved dnsResolved = e.Command;
         if (dnsResolved.Origin.RegistryId != RegistryId)
         {
            return;
         }
         CommandQueue commandQueue = dnsResolved.CreateRequest.ReplyQueue;
         if (dnsResolved.ErrorDescription != null)
         {
            string address = (dnsResolved.MyEndPoint == null) ? dnsResolved.CreateRequest.MyAddress :
               dnsResolved.CreateRequest.RemoteAddress;
            commandQueue.Enqueue(new EstablishedConnection(
               address + ": " + dnsResolved.ErrorDescription, dnsResolved.CreateRequest));
            return;
         }
         if (dnsResolved.MyEndPoint == null || dnsResolved.RemoteEndPoint == null)
         {
            string address = (dnsResolved.MyEndPoint == null) ? dnsResolved.CreateRequest.MyAddress :
               dnsResolved.CreateRequest.RemoteAddress;
            commandQueue.Enqueue(new EstablishedConnection(
               address + ": unknown error resolving the address", dnsResolved.CreateRequest));
            return;
         }
         // create the client TCP Connection
         Connection tcpConnection;
         // A construction failure is reported to the requester; at that point nothing has been
         // registered.
         try
         {
            tcpConnection = new Connection(this, dnsResolved.CreateRequest.ReplyQueue,
               dnsResolved.CreateRequest.CommandInterpreter,
               dnsResolved.MyEndPoint, dnsResolved.RemoteEndPoint,
               dnsResolved.CreateRequest.IsUdp, dnsResolved.CreateRequest.Name);
            tcpConnection.CreateConnection = dnsResolved.CreateRequest;
         } // try
         catch (Exception exc)
         {
            commandQueue.Enqueue(new EstablishedConnection(
               dnsResolved.MyEndPoint + ": " + exc.Message, dnsResolved.CreateRequest));
            return;
         }
         // Registration comes before Activate so the Server loop can map the connection's socket
         // to it. The requester is told of the connection before its protocol starts.
         m_dictSocketConnection.Add(tcpConnection.Socket, tcpConnection);
         m_dictConnection.Add(tcpConnection, tcpConnection);

         DumpNewConnection(tcpConnection, dnsResolved.CreateRequest.Name);

         commandQueue.Enqueue(new EstablishedConnection(tcpConnection, dnsResolved.CreateRequest));
         // If Activate throws, the connection is unregistered and disposed with the error text. If
         // the request was canceled, it is torn down the same way with "canceled".
         try
         {
            tcpConnection.Activate(); // start the client protocol
         }
         catch (Exception exc)
         {
            m_dictSocketConnection.Remove(tcpConnection.Socket);
            m_dictConnection.Remove(tcpConnection);
            tcpConnection.Dispose(dnsResolved.RemoteEndPoint + ": " + exc.Message);
            return;
         }
         if (dnsResolved.CreateRequest.Canceled)
         {
            m_dictSocketConnection.Remove(tcpConnection.Socket);
            m_dictConnection.Remove(tcpConnection);
            tcpConnection.Dispose("canceled");
         }
      }

      /// <summary>
      /// Same flow as DnsResolvedEvent, but for an already accepted socket. Without a socket or a
      /// request, a present socket is closed and nothing is reported.
      /// </summary>
      private void TcpClientAddedEvent(object sender, TcpClientAddedEventArgs e)
      {
         TcpClientAdded tcpClient = e.Command;
         if (tcpClient.Origin.RegistryId != RegistryId)
         {
            return;
         }
         // The reply queue is null when the request is missing, but it is only used once the
         // request is known to exist.
         CommandQueue commandQueue = (tcpClient.CreateRequest != null) ? tcpClient.CreateRequest.ReplyQueue : null;
         if (tcpClient.Socket == null || tcpClient.CreateRequest == null)
         {
            if (tcpClient.Socket != null)
            {
               tcpClient.Socket.Close();
            }
            return;
         }
         // create the client TCP Connection
         Connection tcpConnection;
         try
         {
            tcpConnection = new Connection(this, tcpClient.CreateRequest.ReplyQueue,
               tcpClient.CreateRequest.CommandInterpreter,
               tcpClient.Socket, tcpClient.CreateRequest.Name);
            tcpConnection.CreateConnection = tcpClient.CreateRequest;
         } // try
         catch (Exception exc)
         {
            commandQueue.Enqueue(new EstablishedConnection(
               tcpClient + ": " + exc.Message, tcpClient.CreateRequest));
            return;
         }
         m_dictSocketConnection.Add(tcpConnection.Socket, tcpConnection);
         m_dictConnection.Add(tcpConnection, tcpConnection);

         DumpNewConnection(tcpConnection, tcpClient.CreateRequest.Name);

         commandQueue.Enqueue(new EstablishedConnection(tcpConnection, tcpClient.CreateRequest));
         try
         {
            tcpConnection.Activate(); // start the client protocol
         }
         catch (Exception exc)
         {
            m_dictSocketConnection.Remove(tcpConnection.Socket);
            m_dictConnection.Remove(tcpConnection);
            tcpConnection.Dispose(tcpClient + ": " + exc.Message);
            return;
         }
         if (tcpClient.CreateRequest.Canceled)
         {
            m_dictSocketConnection.Remove(tcpConnection.Socket);
            m_dictConnection.Remove(tcpConnection);
            tcpConnection.Dispose("canceled");
         }
      }
       
      private CommandQueue  m_frontendQueue;

      private  Thread    m_thread;

      /// <summary>
      /// Commands for this node's thread; Enqueue fills it and the Server loop drains it.
      /// </summary>
      private  CommandQueue m_queue;
      private  ManualResetEvent m_killEvent;
      private  EventWaitHandle m_queueEvent;
      private  Dictionary<WaitHandle, Socket> m_dictEventSocket; // map from waithandle to socket wait
      private  Dictionary<Socket, Connection> m_dictSocketConnection; // map from socket to connection
      private Dictionary<Connection, Connection> m_dictConnection; // all current connections

      private DnsConnection m_dnsConnection;

      // id, name, and abstracted IP address of controlled hardware
      private int m_registryId;
      private string m_registryName;
      private string m_instrumentName;
   } // class IoNode
}
