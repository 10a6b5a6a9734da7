using System;
using Brimerel.Prometheus.IO;

namespace Brimerel.Prometheus.Cmd.Net.Base
{
    /// <summary>
    /// Result of a CreateConnection: a new listener, a client accepted by that listener, or a failure
    /// (no connection, an error description).
    /// </summary>
    public class EstablishedConnection : ServiceCommand
    {
        public EstablishedConnection(Connection connection, CreateConnection createRequest)
            : base(connection)
        {
            m_createRequest = createRequest;
        }

        public EstablishedConnection(string errorDescription, CreateConnection createRequest)
            : base(createRequest.Origin)
        {
            m_errorDescription = errorDescription;
            m_createRequest = createRequest;
        }

        /// <summary>
        /// Register an event handler, which is fired when a EstablishedConnection command is fired.
        /// </summary>
        public static event EstablishedConnectionEventHandler Handler
        {
            add { m_handler += value; }
            remove { m_handler -= value; }
        }

        public override void Fire()
        {
            DebugFire();
            EstablishedConnectionEventHandler handler = m_handler;
            if (handler != null)
            {
                handler(this, new EstablishedConnectionEventArgs(this));
            }
        }

        public override void Revealed()
        {
        }

        private static event EstablishedConnectionEventHandler m_handler;

        public override string DebugDescription
        {
            get { return GetType().Name + "[" + Id + ", " + (Connection == null ? m_errorDescription : Connection.DebugString) + "]"; }
        }

        public CreateConnection CreateRequest
        {
            get { return m_createRequest; }
        }

        /// <summary>
        /// Why no connection was made, or null.
        /// </summary>
        public string ErrorDescription
        {
            get { return m_errorDescription; }
        }

        private readonly CreateConnection m_createRequest;
        private readonly string m_errorDescription;
    }

    /// <summary>
    /// Event arguments transferred by a EstablishedConnection event handler
    /// </summary>
    public class EstablishedConnectionEventArgs : EventArgs
    {
        public EstablishedConnectionEventArgs(EstablishedConnection command)
        {
            m_command = command;
        }

        public EstablishedConnection Command
        {
            get { return m_command; }
        }

        private readonly EstablishedConnection m_command;
    }

    /// <summary>
    /// Represents the method that handles EstablishedConnection events.
    /// </summary>
    public delegate void EstablishedConnectionEventHandler(object sender, EstablishedConnectionEventArgs e);
}
