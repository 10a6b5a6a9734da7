using System;
using System.Net;

namespace Brimerel.Prometheus.Cmd.Net.Base
{
    /// <summary>
    /// The addresses of a CreateConnection, resolved by the DnsConnection of an IoNode.
    /// </summary>
    public class DnsResolved : ServiceCommand
    {
        public DnsResolved(CreateConnection createRequest)
            : base(createRequest.Origin)
        {
            m_createRequest = createRequest;
        }

        /// <summary>
        /// Register an event handler, which is fired when a DnsResolved command is fired.
        /// </summary>
        public static event DnsResolvedEventHandler Handler
        {
            add { m_handler += value; }
            remove { m_handler -= value; }
        }

        public override void Fire()
        {
            DebugFire();
            DnsResolvedEventHandler handler = m_handler;
            if (handler != null)
            {
                handler(this, new DnsResolvedEventArgs(this));
            }
        }

        public override void Revealed()
        {
        }

        private static event DnsResolvedEventHandler m_handler;

        public CreateConnection CreateRequest
        {
            get { return m_createRequest; }
        }

        public string ErrorDescription { get; set; }

        public IPEndPoint MyEndPoint { get; set; }

        public IPEndPoint RemoteEndPoint { get; set; }

        private readonly CreateConnection m_createRequest;
    }

    /// <summary>
    /// Event arguments transferred by a DnsResolved event handler
    /// </summary>
    public class DnsResolvedEventArgs : EventArgs
    {
        public DnsResolvedEventArgs(DnsResolved command)
        {
            m_command = command;
        }

        public DnsResolved Command
        {
            get { return m_command; }
        }

        private readonly DnsResolved m_command;
    }

    /// <summary>
    /// Represents the method that handles DnsResolved events.
    /// </summary>
    public delegate void DnsResolvedEventHandler(object sender, DnsResolvedEventArgs e);
}
