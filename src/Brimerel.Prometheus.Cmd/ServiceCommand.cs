using System.Text;
using Brimerel.Prometheus.IO;

namespace Brimerel.Prometheus.Cmd
{
    /// <summary>
    /// A command that belongs to an origin (a core server, an IO node or a connection).
    /// </summary>
    public abstract class ServiceCommand : Command
    {
        /// <summary>
        /// Constructor for commands that belong to a network connection.
        /// </summary>
        /// <param name="connection">Connection, from where the command was sent or where it goes</param>
        protected ServiceCommand(Connection connection)
        {
            m_connection = connection;
            m_origin = connection;
        }

        /// <summary>
        /// Constructor for commands of an origin; a connection origin is the connection of the command, too.
        /// </summary>
        /// <param name="origin">Origin of the command</param>
        protected ServiceCommand(IOrigin origin)
        {
            m_origin = origin;
            m_connection = origin as Connection;
        }

        /// <summary>
        /// Encoding of the variable-length strings on all wires.
        /// </summary>
        public static Encoding Encoding
        {
            get { return s_encoding; }
        }

        /// <summary>
        /// Connection, from where the command was sent or where it goes; null for internal commands.
        /// </summary>
        public Connection Connection
        {
            get { return m_connection; }
        }

        /// <summary>
        /// Origin of the command.
        /// </summary>
        public IOrigin Origin
        {
            get { return m_origin; }
        }

        /// <summary>
        /// Whether the command is handled on the thread that owns it.
        /// </summary>
        public bool Synchronized
        {
            get { return m_synchronized; }
            set { m_synchronized = value; }
        }

        /// <summary>
        /// Return a copy of this command that is to be handled on the owning thread.
        /// </summary>
        public ServiceCommand Synchronize()
        {
            ServiceCommand copy = (ServiceCommand)MemberwiseClone();
            copy.m_synchronized = true;
            return copy;
        }

        /// <summary>
        /// Record the firing of this command when debug messages are collected.
        /// </summary>
        protected void DebugFire()
        {
            if (DebugMsg.Collecting)
            {
                DebugMsg.Msg("Fire " + DebugDescription);
            }
        }

        private static readonly Encoding s_encoding = new UTF8Encoding(false);
        private Connection m_connection;
        private IOrigin m_origin;
        private bool m_synchronized;
    }
}
