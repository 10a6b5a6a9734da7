/*
 * Carries the analog trace text received for one request id as a command object, built by
 * DataInterpreter from an AnalogTraces packet. Running Fire passes the command to every subscriber
 * registered through the static Handler event. Because that event is static, one subscription
 * receives the commands of every connection.
 */
using System;
using System.Text;
using Brimerel.Prometheus.Cmd;

using Brimerel.Prometheus.Data;
using Brimerel.Prometheus.IO;

namespace Brimerel.Prometheus.Service.Cmd.Net.InstrumentData
{
    class DataAnalogTraces : Brimerel.Prometheus.Cmd.Net.InstrumentData.BaseCommand
    {
		/// <summary>
		/// Request id read from bytes 12 to 19 of the packet header.
		/// </summary>
		private ulong m_requestId;
		/// <summary>
		/// Trace text after decoding, with trailing NUL characters already trimmed by the
		/// interpreter.
		/// </summary>
		private string m_traceinfo;

		/// <summary>
		/// Backing delegate shared by all instances; Handler adds to and removes from it, and it
		/// stays null until the first subscriber is added.
		/// </summary>
		private static event DataAnalogTracesEventHandler m_handler;
		public DataAnalogTraces(Connection connection, ulong requestId, string traceinfo) : base(connection)
        {
            m_requestId = requestId;
			m_traceinfo = traceinfo;
        }
        public static event DataAnalogTracesEventHandler Handler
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
            // With no subscriber the delegate is null, so the command is dropped without raising
            // anything.
            if(m_handler != null)
            {
                m_handler(this, new DataAnalogTracesEventArgs(this));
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
                // The 'n' prefix and the network id appear only when the base command has one;
                // NetId ?? 0 turns the nullable value into a plain number for Append.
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
				str.Append(", TraceInfo \"");
				// Carriage returns are removed and line feeds become spaces, so the description
				// stays on one line; for example "a\r\nb" prints as "a b".
				str.Append(TraceInfo.Replace("\r", "").Replace("\n", " "));
				str.Append("\"]");
                return str.ToString();
            }
        }
		public ulong RequestId { get { return m_requestId; } }
		public string TraceInfo{ get { return m_traceinfo; } }
	}

	///<summary>Passes the command to the event subscribers.</summary>
	class DataAnalogTracesEventArgs : System.EventArgs
    {
        /// <summary>
        /// Reference to the command that raised the event, handed to subscribers through Command.
        /// </summary>
        DataAnalogTraces m_command;

        /// <summary>Constructs a new instance of this arguments IDataAnalogTracesEventArgs</summary>
        /// <param name="command">the command that is the sender of the event</param>
        public DataAnalogTracesEventArgs(DataAnalogTraces command)
        : base()
        {
            m_command = command;
        }

        /// <summary>Returns the command that raised the event.</summary>
        public DataAnalogTraces Command
        {
            get
            {
                return m_command;
            }
        }
	}
}
