/*
 * Represents the opening handshake of an instrument: its name and a packed version number. The
 * request id is passed to the base class, not stored here. DataInterpreter creates it from an Init
 * packet of exactly 40 bytes. Fire passes it to all subscribers of the static Handler event.
 */
using System;
using System.Text;
using Brimerel.Prometheus.Cmd;

using Brimerel.Prometheus.Data;
using Brimerel.Prometheus.IO;

namespace Brimerel.Prometheus.Service.Cmd.Net.InstrumentData
{
    class DataInit : Brimerel.Prometheus.Cmd.Net.InstrumentData.BaseCommand
    {
		/// <summary>
		/// Name decoded from a fixed 16-byte ISO-8859-15 field, with the trailing NUL padding
		/// removed; it can be empty.
		/// </summary>
		private string m_instrument;
		/// <summary>
		/// Packed version, printed as two 16-bit halves.
		/// </summary>
		private uint m_version;

		private static event DataInitEventHandler m_handler;
		/// <summary>
		/// Unlike DataEnd or DataContent, the request id is handed to the base constructor instead
		/// of a field in this class.
		/// </summary>
		public DataInit(Connection connection, ulong requestId, uint version, string instrument) : base(connection, requestId)
        {
            m_instrument = instrument;
			m_version = version;
        }
        public static event DataInitEventHandler Handler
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
            // With no subscriber the command is dropped.
            if(m_handler != null)
            {
                m_handler(this, new DataInitEventArgs(this));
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
				str.Append(" from \"");
				// A null name prints as empty quotes instead of failing.
				if (InstrumentName != null)
				{
                    str.Append(InstrumentName);
				}
                str.Append("\" with version ");
                // The upper 16 bits come first, then a dot and the lower 16 bits; for example
                // 0x00030010 prints as "3.16".
                str.Append(InstrumentVersion >> 16);
                str.Append('.');
                str.Append(InstrumentVersion & 0xFFFF);
                str.Append(']');
                return str.ToString();
            }
        }
		public string InstrumentName{ get { return m_instrument; } }
		public uint InstrumentVersion{ get { return m_version; } }
	}

	///<summary>Passes the command to the event subscribers.</summary>
	class DataInitEventArgs : System.EventArgs
    {
        /// <summary>
        /// Command passed on to subscribers through Command.
        /// </summary>
        DataInit m_command;

        /// <summary>Constructs a new instance of this arguments IDataInitEventArgs</summary>
        /// <param name="command">the command that is the sender of the event</param>
        public DataInitEventArgs(DataInit command)
        : base()
        {
            m_command = command;
        }

        /// <summary>Returns the command that raised the event.</summary>
        public DataInit Command
        {
            get
            {
                return m_command;
            }
        }
	}
}
