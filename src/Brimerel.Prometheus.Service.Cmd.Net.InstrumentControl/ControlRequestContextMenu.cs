/*
 * A command that asks for a context menu on a control tree node, carrying the subscriber and
 * caller info. Fire raises a static event, so handlers registered through Handler receive requests
 * from every instance, each wrapped in ControlRequestContextMenuEventArgs.
 */
using System.Linq;
using System.Text;
using Brimerel.Prometheus.Cmd.Net.InstrumentControl;

namespace Brimerel.Prometheus.Service.Cmd.Net.InstrumentControl
{
    class ControlRequestContextMenu : BaseCommand
    {
        private Data.ControlTreeSubscriber m_subscriber;
        private CallerInfo m_callerInfo;

        public ControlRequestContextMenu(Brimerel.Prometheus.IO.Connection connection, Data.ControlTreeSubscriber subscriber, CallerInfo callerInfo)
            : base(connection)
        {
            this.m_subscriber = subscriber;
            this.m_callerInfo = callerInfo;
        }
        /// <summary>
        /// Static, so subscriptions are shared by all instances and outlive any single command;
        /// Handler only forwards add and remove to it.
        /// </summary>
        private static event ControlRequestContextMenuEventHandler m_handler;
        public static event ControlRequestContextMenuEventHandler Handler 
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

        public override void Fire()
        {
            DebugFire();
            // With no subscriber, the request does nothing beyond DebugFire.
            if (m_handler != null)
                m_handler(this, new ControlRequestContextMenuEventArgs(this));
        }

        public override void Revealed()
        {
        }

        public override string DebugDescription
        {
            get
            {
                // Produces text like "ControlRequestContextMenu[5n42, <connection> for
                // <subscriber>]". The n part is left out when NetId is null, and the connection
                // text when Connection is null.
                StringBuilder description = new StringBuilder(0x100);
                description.Append(GetType().Name);
                description.Append('[');
                description.Append(Id);
                if (NetId != null)
                {
                    description.Append('n');
                    description.Append(NetId ?? 0);
                }
                description.Append(", ");
                if (Connection != null)
                    description.Append(Connection.DebugString);
                description.Append(" for ");
                description.Append(Subscriber);
                description.Append(']');
                return (description.ToString());
            }
        }

        public Data.ControlTreeSubscriber Subscriber { get { return this.m_subscriber; } }
        public CallerInfo CallerInfo { get { return this.m_callerInfo; } }
    }
}
