using System;
using Brimerel.Prometheus.Cmd.Net.Urgent;
using Brimerel.Prometheus.IO;

namespace Brimerel.Prometheus.Cmd.Net.Base
{
    /// <summary>
    /// Request to close a connection; the IoNode that owns it disposes it.
    /// </summary>
    public class DestroyConnection : ServiceCommand
    {
        public DestroyConnection(Connection connection)
            : this(connection, null, MessageClass.Undefined)
        {
        }

        public DestroyConnection(Connection connection, string errorDescription)
            : this(connection, errorDescription, MessageClass.Undefined)
        {
        }

        public DestroyConnection(Connection connection, string errorDescription, MessageClass messageClass)
            : base(connection)
        {
            m_errorDescription = errorDescription;
            m_messageClass = messageClass;
        }

        /// <summary>
        /// Register an event handler, which is fired when a DestroyConnection command is fired.
        /// </summary>
        public static event DestroyConnectionEventHandler Handler
        {
            add { m_handler += value; }
            remove { m_handler -= value; }
        }

        public override void Fire()
        {
            DebugFire();
            DestroyConnectionEventHandler handler = m_handler;
            if (handler != null)
            {
                handler(this, new DestroyConnectionEventArgs(this));
            }
        }

        public override void Revealed()
        {
        }

        private static event DestroyConnectionEventHandler m_handler;

        public override string DebugDescription
        {
            get { return GetType().Name + "[" + Id + ", " + (Connection == null ? null : Connection.DebugString) + ": " + m_errorDescription + "]"; }
        }

        /// <summary>
        /// Why the connection is closed, or null.
        /// </summary>
        public string ErrorDescription
        {
            get { return m_errorDescription; }
        }

        /// <summary>
        /// Class of the reason; Undefined when none was given.
        /// </summary>
        public MessageClass MessageClass
        {
            get { return m_messageClass; }
        }

        private readonly string m_errorDescription;
        private readonly MessageClass m_messageClass;
    }

    /// <summary>
    /// Event arguments transferred by a DestroyConnection event handler
    /// </summary>
    public class DestroyConnectionEventArgs : EventArgs
    {
        public DestroyConnectionEventArgs(DestroyConnection command)
        {
            m_command = command;
        }

        public DestroyConnection Command
        {
            get { return m_command; }
        }

        private readonly DestroyConnection m_command;
    }

    /// <summary>
    /// Represents the method that handles DestroyConnection events.
    /// </summary>
    public delegate void DestroyConnectionEventHandler(object sender, DestroyConnectionEventArgs e);
}
