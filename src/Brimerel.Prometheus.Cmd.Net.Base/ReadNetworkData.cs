using System;
using System.Net;
using Brimerel.Prometheus.Data.SharedMemory;
using Brimerel.Prometheus.IO;

namespace Brimerel.Prometheus.Cmd.Net.Base
{
    /// <summary>
    /// One received TCP chunk or UDP datagram, or a glued packet whose contents lie in shared memory.
    /// </summary>
    public class ReadNetworkData : ServiceCommand
    {
        public ReadNetworkData(Connection connection, byte[] data, IPEndPoint partner)
            : base(connection)
        {
            m_data = data;
            m_partner = partner;
        }

        /// <summary>
        /// Register an event handler, which is fired when a ReadNetworkData command is fired.
        /// </summary>
        public static event ReadNetworkDataEventHandler Handler
        {
            add { m_handler += value; }
            remove { m_handler -= value; }
        }

        public override void Fire()
        {
            DebugFire();
            ReadNetworkDataEventHandler handler = m_handler;
            if (handler != null)
            {
                handler(this, new ReadNetworkDataEventArgs(this));
            }
        }

        public override void Revealed()
        {
        }

        private static event ReadNetworkDataEventHandler m_handler;

        /// <summary>
        /// The received bytes.
        /// </summary>
        public byte[] Data
        {
            get { return m_data; }
        }

        /// <summary>
        /// Offset of the first byte not consumed yet.
        /// </summary>
        public long Used { get; set; }

        /// <summary>
        /// The remote end point (the sender of a datagram or the TCP peer).
        /// </summary>
        public IPEndPoint Partner
        {
            get { return m_partner; }
        }

        /// <summary>
        /// Shared memory that holds the whole packet, or null.
        /// </summary>
        public MemoryMappedFile SharedMemory { get; set; }

        private readonly byte[] m_data;
        private readonly IPEndPoint m_partner;
    }

    /// <summary>
    /// Event arguments transferred by a ReadNetworkData event handler
    /// </summary>
    public class ReadNetworkDataEventArgs : EventArgs
    {
        public ReadNetworkDataEventArgs(ReadNetworkData command)
        {
            m_command = command;
        }

        public ReadNetworkData Command
        {
            get { return m_command; }
        }

        private readonly ReadNetworkData m_command;
    }

    /// <summary>
    /// Represents the method that handles ReadNetworkData events.
    /// </summary>
    public delegate void ReadNetworkDataEventHandler(object sender, ReadNetworkDataEventArgs e);
}
