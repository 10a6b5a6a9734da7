/*
 * Wraps a ServiceCommand as a command bound to that command's connection, and hands it to
 * subscribers through a static event when fired. Because the event is static, every handler
 * registered on ControlData.Handler receives every fired instance, whatever connection it came
 * from, so handlers must filter for themselves. The debug text combines this command's own ids,
 * its connection and the wrapped command's description.
 */
using System;
using System.Text;
using Brimerel.Prometheus.Cmd;
using Brimerel.Prometheus.Cmd.Net.InstrumentControl;
using Brimerel.Prometheus.IO;

namespace Brimerel.Prometheus.Service.Cmd.Net.InstrumentControl
{
    //-------------------------------------------------------------------------
    class ControlData: BaseCommand
    {
        /// <summary>
        /// The wrapped command; its Connection is read in the constructor's base call, so a null
        /// command makes construction throw.
        /// </summary>
        ServiceCommand m_command;

        //---------------------------------------------------------------------
        public ControlData(ServiceCommand command)
            : base (command.Connection)
        {
            m_command = command;
        }
        
        //---------------------------------------------------------------------
        private static event ControlDataEventHandler m_handler;
        /// <summary>
        /// Public add and remove wrap the private static event so outside code can subscribe and
        /// unsubscribe but only Fire raises it; a subscription belongs to the type, not to one
        /// instance.
        /// </summary>
        public static event ControlDataEventHandler Handler
        {
            add { m_handler += value; }
            remove { m_handler -= value; }
        }

        //---------------------------------------------------------------------
        public override void Fire()
        {
            // With no subscribers the command is dropped without effect; otherwise each fire
            // builds a fresh ControlDataEventArgs pointing back at this instance.
            if (m_handler != null) 
			    m_handler(this, new ControlDataEventArgs(this));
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

                // Produces text such as "ControlData[5n12, <connection> with <inner>]": the local
                // Id, then 'n' and the network id only when one is set, then the connection and
                // the inner command if present.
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
                if (Command != null)
                {
                    debug.Append(" with ");
                    debug.Append(Command.DebugDescription);
                }
                debug.Append(']');

                return debug.ToString();
            }
        }

        //---------------------------------------------------------------------
        public ServiceCommand Command
        {
            get { return m_command; }
        }
    }

    //-------------------------------------------------------------------------
    class ControlDataEventArgs: EventArgs
    {
        private ControlData m_command;

        //---------------------------------------------------------------------
        public ControlDataEventArgs(ControlData command)
        {
            m_command = command;
        }

        //---------------------------------------------------------------------
        public ControlData Command
        {
            get { return m_command; }
        }
    }
}
