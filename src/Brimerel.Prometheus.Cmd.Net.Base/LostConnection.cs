using System;
using Brimerel.Prometheus.Cmd.Net.Urgent;
using Brimerel.Prometheus.IO;

namespace Brimerel.Prometheus.Cmd.Net.Base
{
    /// <summary>
    /// A connection was closed; posted once by the connection into its reply queue.
    /// </summary>
    public class LostConnection : ServiceCommand
    {
        public LostConnection(Connection connection, string errorDescription, MessageClass messageClass)
            : base(connection)
        {
            m_errorDescription = errorDescription;
            m_messageClass = messageClass;
        }

        /// <summary>
        /// Register an event handler, which is fired when a LostConnection command is fired.
        /// </summary>
        public static event LostConnectionEventHandler Handler
        {
            add { m_handler += value; }
            remove { m_handler -= value; }
        }

        public override void Fire()
        {
            DebugFire();
            LostConnectionEventHandler handler = m_handler;
            if (handler != null)
            {
                handler(this, new LostConnectionEventArgs(this));
            }
        }

        public override void Revealed()
        {
        }

        private static event LostConnectionEventHandler m_handler;

        public override string DebugDescription
        {
            get { return GetType().Name + "[" + Id + ", " + Connection.DebugString + ": " + m_errorDescription + "]"; }
        }

        /// <summary>
        /// Why the connection was closed, or null.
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
    /// Event arguments transferred by a LostConnection event handler
    /// </summary>
    public class LostConnectionEventArgs : EventArgs
    {
        public LostConnectionEventArgs(LostConnection command)
        {
            m_command = command;
        }

        public LostConnection Command
        {
            get { return m_command; }
        }

        private readonly LostConnection m_command;
    }

    /// <summary>
    /// Represents the method that handles LostConnection events.
    /// </summary>
    public delegate void LostConnectionEventHandler(object sender, LostConnectionEventArgs e);
}
