/*
 * Represents a request to write a block of bytes to a path, with flags and a timestamp. The
 * request id is passed to the InstrumentRequest base command. Fire passes the command to all
 * subscribers of the static Handler event. Its properties only return the values given to the
 * constructor, and the debug description sums them up.
 */
using System;
using System.Text;
using Brimerel.Prometheus.Cmd;
using Brimerel.Prometheus.Data;
using Brimerel.Prometheus.IO;
using Brimerel.Prometheus.Service.Cmd.Net.InstrumentRequest;

namespace Brimerel.Prometheus.Service.Cmd.Net.InstrumentRequest
{
    class RequestWrite : Brimerel.Prometheus.Service.Cmd.Net.InstrumentRequest.BaseCommand
    {
        /// <summary>
        /// Target path; it may be null, and the description then prints empty quotes.
        /// </summary>
        string m_path;
        /// <summary>
        /// Flags passed through unchanged; they are only printed here.
        /// </summary>
        uint m_flags;
        /// <summary>
        /// Timestamp passed through unchanged; it is printed as an unsigned number.
        /// </summary>
        uint m_timestamp;
        /// <summary>
        /// The array reference passed in is stored as is, so changes the caller makes later show
        /// through Data.
        /// </summary>
        byte[] m_data;
        /// <summary>
        /// Static, so one subscription receives write requests from every connection.
        /// </summary>
        private static event RequestWriteEventHandler m_handler;
        public RequestWrite(Connection connection, ulong requestId, string path, uint flags, uint timestamp, byte[] data)
            : base(connection, requestId)
        {
            m_path = path;
            m_flags = flags;
            m_timestamp = timestamp;
            // The id goes to the base class, so this class keeps only the write details.
            m_data = data;
        }
        public static event RequestWriteEventHandler Handler
        {
            add { m_handler += value; }
            remove { m_handler -= value; }
        }
        /// <summary>Runs the event subscribers</summary>
        public override void Fire()
        {
            DebugFire();
            // Nothing happens when no subscriber is registered.
            if (m_handler != null)
            {
                m_handler(this, new RequestWriteEventArgs(this));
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
                str.Append(" for \"");
                if (Path != null)
                {
                    str.Append(Path);
                }
                str.Append("\", flags=");
                str.Append(Flags);
                str.Append(", timestamp=");
                str.Append(Timestamp);
                str.Append(", data=");
                // Only the byte count is printed, never the contents; a null array prints as
                // "null" and an empty one as "0 bytes".
                if (Data == null)
                {
                    str.Append("null");
                }
                else
                {
                    str.Append(Data.Length);
                    str.Append(" bytes");
                }
                str.Append(']');
                return str.ToString();
            }
        }

        public string Path
        {
            get
            {
                return m_path;
            }
        }
        public uint Flags
        {
            get
            {
                return m_flags;
            }
        }
        public uint Timestamp
        {
            get
            {
                return m_timestamp;
            }
        }
        public byte[] Data
        {
            get
            {
                return m_data;
            }
        }
    }

    ///<summary>Passes the command to the event subscribers.</summary>
    class RequestWriteEventArgs : System.EventArgs
    {
        /// <summary>
        /// Command handed to subscribers through Command.
        /// </summary>
        RequestWrite m_command;

        /// <summary>Constructs a new instance of this arguments IRequestWriteEventArgs</summary>
        /// <param name="command">the command that is the sender of the event</param>
        public RequestWriteEventArgs(RequestWrite command)
            : base()
        {
            m_command = command;
        }

        /// <summary>Returns the command that raised the event.</summary>
        public RequestWrite Command
        {
            get
            {
                return m_command;
            }
        }
    }
}
