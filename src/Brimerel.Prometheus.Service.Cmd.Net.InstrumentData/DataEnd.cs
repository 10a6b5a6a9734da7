/*
 * Represents the end of a data transfer for one request id; it carries nothing but that id.
 * DataInterpreter creates it from an End packet that is exactly the 20-byte header. Fire passes it
 * to every subscriber of the static Handler event.
 */
using System;
using System.Text;
using Brimerel.Prometheus.Cmd;

using Brimerel.Prometheus.Data;
using Brimerel.Prometheus.IO;

namespace Brimerel.Prometheus.Service.Cmd.Net.InstrumentData
{
    class DataEnd : Brimerel.Prometheus.Cmd.Net.InstrumentData.BaseCommand
    {
		/// <summary>
		/// Request id taken from the packet header, which is all this command carries.
		/// </summary>
		private ulong m_requestId;

		/// <summary>
		/// Static, so subscribers get DataEnd commands from every connection; null while no one is
		/// subscribed.
		/// </summary>
		private static event DataEndEventHandler m_handler;
		public DataEnd(Connection connection, ulong requestId) : base(connection)
        {
            m_requestId = requestId;
        }
        public static event DataEndEventHandler Handler
        {
            add
			{
				m_handler += value; 
			}
            remove
			{
				m_handler -= value; 
			}
        }
        /// <summary>Runs the event subscribers</summary>
        public override void Fire()
        {
            DebugFire();
            // Nothing is raised when no subscriber exists.
            if(m_handler != null)
            {
                m_handler(this, new DataEndEventArgs(this));
            }
        }
        /// <summary>overridden</summary>
        public override void Revealed()
        {
        }
        /// <summary>
        /// provides debug output
        /// </summary>
        public override string DebugDescription
        {
            get
            {
                StringBuilder str = new StringBuilder(256);
                str.Append(GetType().Name);
                str.Append('[');
                str.Append(Id);
                if(NetId != null)
                {
                    str.Append('n');
                    str.Append(NetId??0);
                }
                str.Append(", ");
                if(Connection != null)
                {
                    str.Append(Connection.DebugString);
                }
                // Unlike the other data commands, the description holds only the id, network id
                // and connection.
                str.Append(']');
                return str.ToString();
            }
        }
		public ulong RequestId { get { return m_requestId; } }
	}

	///<summary>Passes the command to the event subscribers.</summary>
	class DataEndEventArgs : System.EventArgs
    {
        /// <summary>
        /// Command passed on to subscribers through Command.
        /// </summary>
        DataEnd m_command;

        /// <summary>Constructs a new instance of this arguments IDataEndEventArgs</summary>
        /// <param name="command">the command that is the sender of the event</param>
        public DataEndEventArgs(DataEnd command)
        : base()
        {
            m_command = command;
        }

        /// <summary>Returns the command that raised the event.</summary>
        public DataEnd Command
        {
            get
            {
                return m_command;
            }
        }
	}
}
