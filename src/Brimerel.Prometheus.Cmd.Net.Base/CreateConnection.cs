using System;
using Brimerel.Prometheus.IO;

namespace Brimerel.Prometheus.Cmd.Net.Base
{
    /// <summary>
    /// Request to open a socket. The IoNode of the origin resolves the addresses ("*" is any address,
    /// "" none) and answers with an EstablishedConnection in the reply queue. A remote address "" with
    /// port 0 asks for a listener.
    /// </summary>
    public class CreateConnection : ServiceCommand
    {
        public CreateConnection(IOrigin origin, string myAddress, int myPort, string remoteAddress, int remotePort,
            bool isUdp, ICommandInterpreter commandInterpreter, CommandQueue replyQueue, string name)
            : base(origin)
        {
            m_myAddress = myAddress;
            m_myPort = myPort;
            m_remoteAddress = remoteAddress;
            m_remotePort = remotePort;
            m_isUdp = isUdp;
            m_commandInterpreter = commandInterpreter;
            m_replyQueue = replyQueue;
            m_name = name;
        }

        /// <summary>
        /// Register an event handler, which is fired when a CreateConnection command is fired.
        /// </summary>
        public static event CreateConnectionEventHandler Handler
        {
            add { m_handler += value; }
            remove { m_handler -= value; }
        }

        public override void Fire()
        {
            DebugFire();
            CreateConnectionEventHandler handler = m_handler;
            if (handler != null)
            {
                handler(this, new CreateConnectionEventArgs(this));
            }
        }

        public override void Revealed()
        {
        }

        private static event CreateConnectionEventHandler m_handler;

        public override string DebugDescription
        {
            get { return GetType().Name + "[" + Id + ", " + m_name + " " + m_myAddress + ":" + m_myPort + "->" + m_remoteAddress + ":" + m_remotePort + (m_isUdp ? " udp]" : " tcp]"); }
        }

        public string MyAddress
        {
            get { return m_myAddress; }
        }

        public int MyPort
        {
            get { return m_myPort; }
        }

        public string RemoteAddress
        {
            get { return m_remoteAddress; }
        }

        public int RemotePort
        {
            get { return m_remotePort; }
        }

        public bool IsUdp
        {
            get { return m_isUdp; }
        }

        /// <summary>
        /// Interpreter of the data the connection receives.
        /// </summary>
        public ICommandInterpreter CommandInterpreter
        {
            get { return m_commandInterpreter; }
        }

        /// <summary>
        /// Queue for EstablishedConnection and LostConnection.
        /// </summary>
        public CommandQueue ReplyQueue
        {
            get { return m_replyQueue; }
        }

        public string Name
        {
            get { return m_name; }
        }

        /// <summary>
        /// Whether the requester no longer wants the connection.
        /// </summary>
        public bool Canceled
        {
            get { return m_canceled; }
        }

        public void SetCanceled()
        {
            m_canceled = true;
        }

        private readonly string m_myAddress;
        private readonly int m_myPort;
        private readonly string m_remoteAddress;
        private readonly int m_remotePort;
        private readonly bool m_isUdp;
        private readonly ICommandInterpreter m_commandInterpreter;
        private readonly CommandQueue m_replyQueue;
        private readonly string m_name;
        private volatile bool m_canceled;
    }

    /// <summary>
    /// Event arguments transferred by a CreateConnection event handler
    /// </summary>
    public class CreateConnectionEventArgs : EventArgs
    {
        public CreateConnectionEventArgs(CreateConnection command)
        {
            m_command = command;
        }

        public CreateConnection Command
        {
            get { return m_command; }
        }

        private readonly CreateConnection m_command;
    }

    /// <summary>
    /// Represents the method that handles CreateConnection events.
    /// </summary>
    public delegate void CreateConnectionEventHandler(object sender, CreateConnectionEventArgs e);
}
