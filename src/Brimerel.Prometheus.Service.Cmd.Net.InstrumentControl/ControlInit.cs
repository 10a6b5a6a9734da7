/*
 * Represents a client's opening control request, naming the instrument and a packed version
 * number, and raises it to a static event when fired. The request id goes to the base command
 * rather than being kept here. Subscribers get the command through ControlInitEventArgs, and the
 * debug description unpacks the version into major.minor form for logs.
 */
using System;
using System.Text;
using Brimerel.Prometheus.Cmd;
using Brimerel.Prometheus.Cmd.Net.InstrumentControl;
using Brimerel.Prometheus.IO;

namespace Brimerel.Prometheus.Service.Cmd.Net.InstrumentControl
{
    //-------------------------------------------------------------------------
    class ControlInit: BaseCommand
    {
        /// <summary>
        /// The instrument name may be null; DebugDescription then prints an empty quoted name. The
        /// version packs two 16-bit parts into one uint, the upper half shown as major and the
        /// lower half as minor.
        /// </summary>
        private string m_instrument;
        private uint m_version;

        //---------------------------------------------------------------------
        public ControlInit(Connection connection, ulong requestId, uint version, string instrument)
            : base(connection, requestId)
        {
            m_instrument = instrument;
            m_version = version;
        }
        
        //---------------------------------------------------------------------
        private static event ControlInitEventHandler m_handler;
        /// <summary>
        /// Static, so one subscription list serves all instances; every handler receives every
        /// fired ControlInit from any connection.
        /// </summary>
        public static event ControlInitEventHandler Handler
        {
            add { m_handler += value; }
            remove { m_handler -= value; }
        }

        //---------------------------------------------------------------------
        public override void Fire()
        {
            // Tracing happens before the event, so the command is logged even when nobody is
            // subscribed.
            DebugFire();
            if (m_handler != null) 
			    m_handler(this, new ControlInitEventArgs(this));
        }

        //---------------------------------------------------------------------
        public override void Revealed()
        {
            //none
        }

        //---------------------------------------------------------------------
        public override string DebugDescription
        {
            get
            {
                StringBuilder debug = new StringBuilder(256);

                debug.Append(GetType().Name);
                debug.Append('[');

                debug.Append(Id);
                if (NetId != null)
                {
                    debug.Append('n');
                    debug.Append(NetId ?? 0);
                }
                debug.Append(", ");

                if (Connection != null)
                {
                    debug.Append(Connection.DebugString);
                }
                // The name is quoted even when null, so an empty pair of quotes in logs means no
                // name was supplied.
                debug.Append(" from \"");
                if (InstrumentName != null)
                {
                    debug.Append(InstrumentName);
                }
                debug.Append("\" with version ");
                // Example: a version of 0x00030002 shifts right by 16 to 3 and masks to 2,
                // printing "with version 3.2".
                debug.Append(InstrumentVersion >> 16);
                debug.Append('.');
                debug.Append(InstrumentVersion & 0xFFFFu);
                debug.Append(']');

                return debug.ToString();
            }
        }

        //---------------------------------------------------------------------
        public string InstrumentName
        {
            get { return m_instrument; }
        }

        //---------------------------------------------------------------------
        public uint InstrumentVersion
        {
            get { return m_version; }
        }
    }

    //-------------------------------------------------------------------------
    class ControlInitEventArgs: EventArgs
    {
        private ControlInit m_command;

        //---------------------------------------------------------------------
        public ControlInitEventArgs(ControlInit command)
        {
            m_command = command;
        }

        //---------------------------------------------------------------------
        public ControlInit Command
        {
            get { return m_command; }
        }
    }
}
