using System;
using System.Net.Sockets;
using Brimerel.Prometheus.IO;

namespace Brimerel.Prometheus.Cmd.Net.Base
{
    /// <summary>
    /// A listening connection accepted a client socket.
    /// </summary>
    public class TcpClientAdded : ServiceCommand
    {
        public TcpClientAdded(Connection listener, Socket socket)
            : base(listener)
        {
            m_socket = socket;
            m_createRequest = listener.CreateConnection;
            m_remote = socket.RemoteEndPoint == null ? "?" : socket.RemoteEndPoint.ToString();
        }

        /// <summary>
        /// Register an event handler, which is fired when a TcpClientAdded command is fired.
        /// </summary>
        public static event TcpClientAddedEventHandler Handler
        {
            add { m_handler += value; }
            remove { m_handler -= value; }
        }

        public override void Fire()
        {
            DebugFire();
            TcpClientAddedEventHandler handler = m_handler;
            if (handler != null)
            {
                handler(this, new TcpClientAddedEventArgs(this));
            }
        }

        public override void Revealed()
        {
        }

        private static event TcpClientAddedEventHandler m_handler;

        public Socket Socket
        {
            get { return m_socket; }
        }

        /// <summary>
        /// The request that created the listener.
        /// </summary>
        public CreateConnection CreateRequest
        {
            get { return m_createRequest; }
        }

        public override string ToString()
        {
            return "client " + m_remote;
        }

        private readonly Socket m_socket;
        private readonly CreateConnection m_createRequest;
        private readonly string m_remote;
    }

    /// <summary>
    /// Event arguments transferred by a TcpClientAdded event handler
    /// </summary>
    public class TcpClientAddedEventArgs : EventArgs
    {
        public TcpClientAddedEventArgs(TcpClientAdded command)
        {
            m_command = command;
        }

        public TcpClientAdded Command
        {
            get { return m_command; }
        }

        private readonly TcpClientAdded m_command;
    }

    /// <summary>
    /// Represents the method that handles TcpClientAdded events.
    /// </summary>
    public delegate void TcpClientAddedEventHandler(object sender, TcpClientAddedEventArgs e);
}
