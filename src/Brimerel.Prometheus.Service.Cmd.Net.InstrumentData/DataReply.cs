/*
 * Represents a status reply bound to a request id; it derives from the InstrumentRequest base
 * command, unlike the data commands here, which use the InstrumentData base. Fire passes the reply
 * to all subscribers of the static Handler event. The debug description turns the status into a
 * short word or phrase.
 */
using System;
using System.Text;
using Brimerel.Prometheus.Cmd;
using Brimerel.Prometheus.Cmd.Net;
using Brimerel.Prometheus.Service.Cmd.Net.InstrumentRequest;

using Brimerel.Prometheus.Data;
using Brimerel.Prometheus.IO;

namespace Brimerel.Prometheus.Service.Cmd.Net.InstrumentData
{
    class DataReply : Brimerel.Prometheus.Service.Cmd.Net.InstrumentRequest.BaseCommand
    {
		/// <summary>
		/// Outcome reported for the request; any ReplyStatus value is allowed, including ones
		/// without a fixed label.
		/// </summary>
		private ReplyStatus m_status;
		/// <summary>
		/// Id of the request this reply answers, kept in this class rather than the base.
		/// </summary>
		private ulong m_requestId;
		/// <summary>
		/// Static delegate shared by all replies; null until someone subscribes through Handler.
		/// </summary>
		private static event DataReplyEventHandler m_handler;

		public DataReply(Connection connection, ulong requestId, ReplyStatus status) : base(connection)
        {
            m_requestId = requestId;
			m_status = status;
        }
        public static event DataReplyEventHandler Handler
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
            // With no subscriber the reply is not delivered anywhere.
            if(m_handler != null)
            {
                m_handler(this, new DataReplyEventArgs(this));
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
                if (NetId != null)
                {
                    str.Append('n');
                    str.Append(NetId ?? 0);
                }
                str.Append(", ");
                if (Connection != null)
                {
                    str.Append(Connection.DebugString);
                }
                // Five statuses get fixed text; for example ReplyStatus.Timeout prints as ":
                // Timeout".
                switch (Status)
                {
                    case ReplyStatus.OK:
                        str.Append(": OK");
                        break;
                    case ReplyStatus.Fail:
                        str.Append(": Fail");
                        break;
                    case ReplyStatus.Timeout:
                        str.Append(": Timeout");
                        break;
                    case ReplyStatus.ItemUnknown:
                        str.Append(": unknown item");
                        break;
                    case ReplyStatus.OutOfMemory:
                        str.Append(": out of memory");
                        break;
                    // Any other value is appended through the enum's own string form, which gives
                    // its name, or its number when it has no name.
                    default:
                        str.Append(": ");
                        str.Append(Status);
                        break;
                }
                str.Append(']');
                return str.ToString();
            }
        }

		public ulong RequestId{ get{ return m_requestId; } }
		public ReplyStatus Status{ get{ return m_status; } }
	}

	///<summary>Passes the command to the event subscribers.</summary>
	class DataReplyEventArgs : System.EventArgs
    {
        /// <summary>
        /// Command handed to subscribers through Command.
        /// </summary>
        DataReply m_command;

        /// <summary>Constructs a new instance of this arguments IDataReplyEventArgs</summary>
        /// <param name="command">the command that is the sender of the event</param>
        public DataReplyEventArgs(DataReply command)
        : base()
        {
            m_command = command;
        }

        /// <summary>Returns the command that raised the event.</summary>
        public DataReply Command
        {
            get
            {
                return m_command;
            }
        }
	}
}
