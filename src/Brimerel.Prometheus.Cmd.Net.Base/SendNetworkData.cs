using System;
using Brimerel.Prometheus.IO;

namespace Brimerel.Prometheus.Cmd.Net.Base
{
    /// <summary>
    /// Data to be sent on the connection of a request; the IoNode of the connection sends it.
    /// </summary>
    public class SendNetworkData : ServiceCommand
    {
        public SendNetworkData(byte[] data, ServiceCommand request)
            : base(request.Connection)
        {
            m_data = data;
            m_request = request;
        }

        /// <summary>
        /// Register an event handler, which is fired when a SendNetworkData command is fired.
        /// </summary>
        public static event SendNetworkDataEventHandler Handler
        {
            add { m_handler += value; }
            remove { m_handler -= value; }
        }

        public override void Fire()
        {
            DebugFire();
            SendNetworkDataEventHandler handler = m_handler;
            if (handler != null)
            {
                handler(this, new SendNetworkDataEventArgs(this));
            }
        }

        public override void Revealed()
        {
        }

        private static event SendNetworkDataEventHandler m_handler;

        public override string DebugDescription
        {
            get { return GetType().Name + "[" + Id + ", " + m_data.Length + " byte for " + m_request.DebugDescription + "]"; }
        }

        /// <summary>
        /// The bytes to send.
        /// </summary>
        public byte[] Data
        {
            get { return m_data; }
        }

        /// <summary>
        /// The command this data answers or carries.
        /// </summary>
        public ServiceCommand Request
        {
            get { return m_request; }
        }

        private readonly byte[] m_data;
        private readonly ServiceCommand m_request;
    }

    /// <summary>
    /// Event arguments transferred by a SendNetworkData event handler
    /// </summary>
    public class SendNetworkDataEventArgs : EventArgs
    {
        public SendNetworkDataEventArgs(SendNetworkData command)
        {
            m_command = command;
        }

        public SendNetworkData Command
        {
            get { return m_command; }
        }

        private readonly SendNetworkData m_command;
    }

    /// <summary>
    /// Represents the method that handles SendNetworkData events.
    /// </summary>
    public delegate void SendNetworkDataEventHandler(object sender, SendNetworkDataEventArgs e);
}
