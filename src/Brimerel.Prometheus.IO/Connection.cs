/*
 * Drives one socket through asynchronous Begin and End calls. Each Begin result passes through
 * Pending, which registers its wait handle with the controlling IIoNode; PendingCompleted
 * unregisters the handle, matches it to the accept, receive, send or connect slot, ends that
 * operation and starts the next. Received bytes are copied out of one reused buffer and given to
 * the command interpreter, while outgoing items wait in a queue and go out one at a time, resuming
 * after partial writes. Errors and a closed TCP stream post a DestroyConnection to the controller;
 * the public Dispose overloads tear down once and post a LostConnection to the reply queue.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Brimerel.Prometheus.Cmd;
using Brimerel.Prometheus.Cmd.Net.Base;
using Brimerel.Prometheus.Cmd.Net.Urgent;

namespace Brimerel.Prometheus.IO
{
    /// <summary>
    /// One socket of an IoNode: a TCP listener, a TCP client, an accepted TCP socket or a UDP socket.
    /// Every socket operation is asynchronous; the IoNode thread waits for its wait handle and calls
    /// <see cref="PendingCompleted"/>, so the connection runs on the IoNode thread only.
    /// </summary>
    public class Connection : IOrigin, IDisposable
    {
        #region constructors

        /// <summary>
        /// Constructor for derived connections, which create their socket themselves.
        /// </summary>
        protected Connection(IIoNode controller, CommandQueue replyQueue)
        {
            // Leaves the interpreter, name and end points unset; a derived class must also assign
            // Socket.
            m_controller = controller;
            m_replyQueue = replyQueue;
        }

        /// <summary>
        /// Create the socket: UDP bound to myEndPoint, a TCP listener (listening at once) when the
        /// remote end point is none or any with port 0, a TCP client otherwise.
        /// </summary>
        public Connection(IIoNode controller, CommandQueue replyQueue, ICommandInterpreter commandInterpreter,
            IPEndPoint myEndPoint, IPEndPoint remoteEndPoint, bool isUdp, string name)
            : this(controller, replyQueue)
        {
            m_commandInterpreter = commandInterpreter;
            m_name = name;
            m_isUdp = isUdp;
            m_isServer = !isUdp && remoteEndPoint.Port == 0 &&
                (remoteEndPoint.Address.Equals(IPAddress.None) || remoteEndPoint.Address.Equals(IPAddress.Any));
            // The address family comes from myEndPoint, so the remote end point must use the same
            // family.
            Socket = isUdp ? new Socket(myEndPoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp) :
                new Socket(myEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                // A TCP client asking for local port 0 is not bound here; its local end point is
                // read after connecting.
                if (isUdp || m_isServer || myEndPoint.Port != 0)
                {
                    Socket.Bind(myEndPoint);
                    // Reads back the bound end point, so a request for port 0 records the port
                    // actually assigned.
                    myEndPoint = (IPEndPoint)Socket.LocalEndPoint;
                }
                if (m_isServer)
                {
                    Socket.Listen(Backlog);
                }
            }
            catch
            {
                // Closes the socket before the exception propagates, so a failed bind or listen
                // does not leave it open.
                Socket.Close();
                throw;
            }
            m_myEndpoint = myEndPoint;
            m_remoteEndpoint = remoteEndPoint;
        }

        /// <summary>
        /// Wrap a socket accepted by a listener.
        /// </summary>
        public Connection(IIoNode controller, CommandQueue replyQueue, ICommandInterpreter commandInterpreter,
            Socket socket, string name)
            : this(controller, replyQueue)
        {
            m_commandInterpreter = commandInterpreter;
            m_name = name;
            Socket = socket;
            // An accepted socket is already connected, so Activate goes straight to receiving;
            // m_isUdp and m_isServer stay false.
            m_connected = true;
            m_myEndpoint = (IPEndPoint)socket.LocalEndPoint;
            m_remoteEndpoint = (IPEndPoint)socket.RemoteEndPoint;
        }

        #endregion constructors

        #region properties

        public Socket Socket { get; protected set; }

        /// <summary>
        /// The IoNode that runs this connection.
        /// </summary>
        public IIoNode Controller
        {
            get { return m_controller; }
        }

        /// <summary>
        /// Queue of the owner, which receives the LostConnection.
        /// </summary>
        public CommandQueue ReplyQueue
        {
            get { return m_replyQueue; }
        }

        /// <summary>
        /// Interpreter of the received data.
        /// </summary>
        public ICommandInterpreter CommandInterpreter
        {
            get { return m_commandInterpreter; }
        }

        /// <summary>
        /// The request this connection was created for.
        /// </summary>
        public CreateConnection CreateConnection { get; set; }

        /// <summary>
        /// Whether this is a TCP listener.
        /// </summary>
        public bool IsServer
        {
            get { return m_isServer; }
        }

        public IPEndPoint MyEndpoint
        {
            get { return m_myEndpoint; }
        }

        public IPEndPoint RemoteEndpoint
        {
            get { return m_remoteEndpoint; }
        }

        /// <summary>
        /// Whether the partner has followed the connection protocol (sent its init packet).
        /// </summary>
        public bool Initialized { get; set; }

        /// <summary>
        /// Bytes the packet gluer still needs to complete its pending packet.
        /// </summary>
        public long NeededBytes { get; set; }

        /// <summary>
        /// Incomplete packets of the packet gluer.
        /// </summary>
        public Queue<ReadNetworkData> PendingReads
        {
            get { return m_pendingReads; }
        }

        /// <summary>
        /// Number of buffers received so far.
        /// </summary>
        public long ReceivedPacketCount
        {
            get { return m_receivedPacketCount; }
        }

        public int RegistryId
        {
            get { return m_controller.RegistryId; }
        }

        public string InstrumentName
        {
            get { return m_controller.InstrumentName; }
        }

        public virtual string DebugString
        {
            get { return m_name + "[" + m_myEndpoint + "->" + m_remoteEndpoint + "]"; }
        }

        public override string ToString()
        {
            // Listeners and UDP sockets are shown by their local end point, other connections by
            // the remote one.
            return m_name + " " + (m_isServer || m_isUdp ? m_myEndpoint : m_remoteEndpoint);
        }

        /// <summary>
        /// Message class of the report that a partner sent garbage as its first packet.
        /// </summary>
        public static MessageClass GetPortScannerMessageClass()
        {
            return MessageClass.Detailed;
        }

        #endregion properties

        #region socket operations

        /// <summary>
        /// Start the protocol: accept, connect or receive.
        /// </summary>
        public virtual void Activate()
        {
            if (m_isServer)
            {
                // No callback is given; completion is noticed only through the registered wait
                // handle.
                m_pendingAccept = Pending(Socket.BeginAccept(null, null));
            }
            else if (m_isUdp || m_connected)
            {
                BeginReceive();
            }
            else
            {
                m_pendingConnect = Pending(Socket.BeginConnect(m_remoteEndpoint, null, null));
            }
        }

        /// <summary>
        /// Finish the socket operation whose wait handle was signalled and start the next one.
        /// </summary>
        public virtual void PendingCompleted(WaitHandle waitHandle)
        {
            // Unregisters first, so the handle is gone even when the End call below throws.
            m_controller.RemovePendingConnection(waitHandle);
            try
            {
                if (Owns(m_pendingAccept, waitHandle))
                {
                    IAsyncResult result = m_pendingAccept;
                    // Each slot is cleared before its End call, so after an exception the slot is
                    // null; the catch relies on this for sends.
                    m_pendingAccept = null;
                    Socket accepted = Socket.EndAccept(result);
                    // The accepted socket goes to the controller, and this listener immediately
                    // accepts again.
                    m_controller.Enqueue(new TcpClientAdded(this, accepted));
                    m_pendingAccept = Pending(Socket.BeginAccept(null, null));
                }
                else if (Owns(m_pendingReceive, waitHandle))
                {
                    IAsyncResult result = m_pendingReceive;
                    m_pendingReceive = null;
                    // Filled by EndReceiveFrom with the sender of a datagram.
                    EndPoint partner = new IPEndPoint(IPAddress.Any, 0);
                    int count = m_isUdp ? Socket.EndReceiveFrom(result, ref partner) : Socket.EndReceive(result);
                    // Zero bytes on TCP means the peer closed the stream: the connection is
                    // destroyed without error text and no receive is restarted. A zero-length UDP
                    // datagram is passed on as empty data.
                    if (count == 0 && !m_isUdp)
                    {
                        m_controller.Enqueue(new DestroyConnection(this));
                        return;
                    }
                    // Copies the bytes because m_receiveBuffer is reused by the next receive.
                    byte[] data = new byte[count];
                    Array.Copy(m_receiveBuffer, data, count);
                    m_receivedPacketCount++;
                    // UDP data is tagged with its actual sender, TCP data with the remote end
                    // point.
                    m_commandInterpreter.NetToCmd(new ReadNetworkData(this, data, m_isUdp ? (IPEndPoint)partner : m_remoteEndpoint));
                    BeginReceive();
                }
                else if (Owns(m_pendingSend, waitHandle))
                {
                    IAsyncResult result = m_pendingSend;
                    m_pendingSend = null;
                    // EndSend may write fewer bytes than requested: with a 10000-byte item and
                    // 6000 bytes written, the offset becomes 6000 and BeginSend sends the
                    // remaining 4000; at offset 10000 the item is dequeued, acknowledged and the
                    // offset reset.
                    m_sendOffset += Socket.EndSend(result);
                    SendNetworkData sent = m_sendQueue.Peek();
                    if (m_sendOffset >= sent.Data.Length)
                    {
                        m_sendQueue.Dequeue();
                        m_sendOffset = 0;
                        // A null error text acknowledges a complete send.
                        m_commandInterpreter.NetAcknowledgement(sent, null);
                    }
                    // On an empty queue BeginSend starts nothing and leaves m_pendingSend null, so
                    // the next Enqueue starts sending.
                    BeginSend();
                }
                else if (Owns(m_pendingConnect, waitHandle))
                {
                    IAsyncResult result = m_pendingConnect;
                    m_pendingConnect = null;
                    // Throws on a failed connect, which leads to the catch and a
                    // DestroyConnection.
                    Socket.EndConnect(result);
                    m_connected = true;
                    m_myEndpoint = (IPEndPoint)Socket.LocalEndPoint;
                    BeginReceive();
                    // Items queued before the connection completed are sent now, since Enqueue
                    // only starts sending once connected.
                    BeginSend();
                }
            }
            catch (Exception e)
            {
                // The head item is acknowledged with the error only when no send is still in
                // flight; a failing send has already cleared its slot, so this holds for send
                // errors too.
                if (m_sendQueue.Count > 0 && m_pendingSend == null && m_commandInterpreter != null)
                {
                    m_commandInterpreter.NetAcknowledgement(m_sendQueue.Peek(), e.Message);
                }
                // Destruction is posted to the controller instead of closing the connection here.
                m_controller.Enqueue(new DestroyConnection(this, e.Message));
            }
        }

        /// <summary>
        /// Send data; the sends of a connection complete in order.
        /// </summary>
        public void Enqueue(SendNetworkData sendNetworkData)
        {
            // Items are queued even before connecting and go out after the connect completes.
            m_sendQueue.Enqueue(sendNetworkData);
            // At most one send is in flight, which keeps the items in order.
            if (m_pendingSend == null && m_connected)
            {
                try
                {
                    BeginSend();
                }
                catch (Exception e)
                {
                    // The item stays queued when starting the send fails.
                    m_controller.Enqueue(new DestroyConnection(this, e.Message));
                }
            }
        }

        private void BeginReceive()
        {
            if (m_isUdp)
            {
                EndPoint partner = new IPEndPoint(IPAddress.Any, 0);
                // The sender is read from EndReceiveFrom on completion, not from this local.
                m_pendingReceive = Pending(Socket.BeginReceiveFrom(m_receiveBuffer, 0, m_receiveBuffer.Length,
                    SocketFlags.None, ref partner, null, null));
            }
            else
            {
                m_pendingReceive = Pending(Socket.BeginReceive(m_receiveBuffer, 0, m_receiveBuffer.Length,
                    SocketFlags.None, null, null));
            }
        }

        private void BeginSend()
        {
            if (m_sendQueue.Count > 0)
            {
                byte[] data = m_sendQueue.Peek().Data;
                // Resumes the head item at m_sendOffset, which is 0 for a new item.
                m_pendingSend = Pending(Socket.BeginSend(data, m_sendOffset, data.Length - m_sendOffset, SocketFlags.None, null, null));
            }
        }

        private IAsyncResult Pending(IAsyncResult result)
        {
            // Every Begin call must pass through here, or the node never waits on its handle and
            // the completion is never handled.
            m_controller.AddPendingConnection(result.AsyncWaitHandle, Socket);
            return result;
        }

        private static bool Owns(IAsyncResult result, WaitHandle waitHandle)
        {
            // An empty slot never matches.
            return result != null && result.AsyncWaitHandle == waitHandle;
        }

        #endregion socket operations

        #region dispose

        public void Dispose()
        {
            Dispose(null, MessageClass.Undefined);
        }

        public void Dispose(string errorDescription)
        {
            Dispose(errorDescription, MessageClass.Undefined);
        }

        /// <summary>
        /// Close the connection; the owner gets one LostConnection with the reason.
        /// </summary>
        public void Dispose(string errorDescription, MessageClass messageClass)
        {
            // Interlocked.Exchange lets only the first caller through, so repeated or concurrent
            // calls post one LostConnection.
            if (Interlocked.Exchange(ref m_disposed, 1) == 0)
            {
                Dispose(true, errorDescription, messageClass);
            }
        }

        protected virtual void Dispose(bool disposeEvenManagedStuff, string errorDescription, MessageClass messageClass)
        {
            // Unregisters the handles of all operations still in flight before the socket is
            // closed.
            foreach (IAsyncResult result in new IAsyncResult[] { m_pendingAccept, m_pendingReceive, m_pendingSend, m_pendingConnect })
            {
                if (result != null)
                {
                    m_controller.RemovePendingConnection(result.AsyncWaitHandle);
                }
            }
            m_pendingAccept = m_pendingReceive = m_pendingSend = m_pendingConnect = null;
            if (Socket != null)
            {
                Socket.Close();
            }
            foreach (ReadNetworkData pending in m_pendingReads)
            {
                if (pending.SharedMemory != null)
                {
                    // Incomplete reads may hold shared memory; no further data will complete them,
                    // so it is disposed here.
                    pending.SharedMemory.Dispose();
                }
            }
            m_pendingReads.Clear();
            NeededBytes = 0;
            // Queued sends are dropped without acknowledgement.
            m_sendQueue.Clear();
            if (m_replyQueue != null)
            {
                // With no reply queue, no one is told of the loss.
                m_replyQueue.Enqueue(new LostConnection(this, errorDescription, messageClass));
            }
        }

        #endregion dispose

        #region fields

        private const int Backlog = 16;
        private readonly IIoNode m_controller;
        private readonly CommandQueue m_replyQueue;
        private readonly ICommandInterpreter m_commandInterpreter;
        private readonly string m_name;
        private readonly bool m_isUdp;
        private readonly bool m_isServer;
        private bool m_connected;
        private IPEndPoint m_myEndpoint;
        private IPEndPoint m_remoteEndpoint;
        private long m_receivedPacketCount;
        private int m_disposed;
        private readonly Queue<ReadNetworkData> m_pendingReads = new Queue<ReadNetworkData>();
        private readonly Queue<SendNetworkData> m_sendQueue = new Queue<SendNetworkData>();
        /// <summary>
        /// One receive returns at most 65536 bytes; larger TCP data arrives over several
        /// completions.
        /// </summary>
        private readonly byte[] m_receiveBuffer = new byte[65536];
        /// <summary>
        /// Bytes of the head send item already written.
        /// </summary>
        private int m_sendOffset;
        private IAsyncResult m_pendingAccept;
        private IAsyncResult m_pendingReceive;
        private IAsyncResult m_pendingSend;
        private IAsyncResult m_pendingConnect;

        #endregion fields
    }
}
