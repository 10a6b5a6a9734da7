/*
 * Describes a request to execute one context item of the control tree for a given subscriber,
 * carrying the item, its argument text, the caller information and a propagation context, and
 * hands it to subscribers of a static event when fired. The constructor stores its inputs
 * unchanged and validates none of them. Fire traces through DebugFire before raising the event,
 * and handlers reach the command itself through ControlExecuteContextItemEventArgs. The debug
 * description shows which item ran, with which argument and preferred message class, for tracing.
 */
using System;
using System.Text;
using Brimerel.Prometheus.Cmd;
using Brimerel.Prometheus.Cmd.Net.InstrumentControl;
using Brimerel.Prometheus.Data;
using Brimerel.Prometheus.IO;

namespace Brimerel.Prometheus.Service.Cmd.Net.InstrumentControl
{
    //-------------------------------------------------------------------------
    class ControlExecuteContextItem: BaseCommand
    {
        private ControlTreeSubscriber m_subscriber;
        private ControlTreeContextItem m_contextItem;
        private string m_argument;
        private CallerInfo m_callerInfo;
        private PropagationContext m_propagationContext;

        //---------------------------------------------------------------------
        public ControlExecuteContextItem(Connection connection, ControlTreeSubscriber subscriber, ControlTreeContextItem contextItem, string argument, PropagationContext propagationContext, CallerInfo callerInfo)
            : base (connection)
        {
            m_subscriber = subscriber;
            m_contextItem = contextItem;
            m_argument = argument;
            m_callerInfo = callerInfo;
            m_propagationContext = propagationContext;
        }
        
        //---------------------------------------------------------------------
        private static event ControlExecuteContextItemEventHandler m_handler;
        /// <summary>
        /// Static, so one subscription list serves every instance; handlers added here see these
        /// commands from all connections and must filter them themselves.
        /// </summary>
        public static event ControlExecuteContextItemEventHandler Handler
        {
            add { m_handler += value; }
            remove { m_handler -= value; }
        }

        //---------------------------------------------------------------------
        public override void Fire()
        {
            // DebugFire runs first, so the trace is written even when no handler is subscribed.
            DebugFire();
            if (m_handler != null) 
			    m_handler(this, new ControlExecuteContextItemEventArgs(this));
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
                // " for " is appended even when Subscriber is null; StringBuilder.Append of a null
                // object adds nothing, giving "... for  with ..." in that case.
                debug.Append(" for ");
                debug.Append(Subscriber);
                if (ContextItem != null)
                {
                    debug.Append(" with ");
                    debug.Append(ContextItem.Name);
                    debug.Append('(');
                    // A null argument still yields empty parentheses after the item name, as in
                    // "Name()", so a missing argument and an empty one print alike.
                    if (m_argument != null)
                    {
                        debug.Append(m_argument);
                    }
                    debug.Append(')');
                }
                // The " as ..." suffix appears only when the propagation context names a preferred
                // message class; .Value is read because that property is nullable.
                if (PropagationContext.PreferredMessageClass != null)
                {
                    debug.Append(" as ");
                    debug.Append(PropagationContext.PreferredMessageClass.Value.ToString());
                }


                debug.Append(']');

                return debug.ToString();
            }
        }

        //---------------------------------------------------------------------
        public ControlTreeSubscriber Subscriber
        {
            get { return m_subscriber; }
        }

        //---------------------------------------------------------------------
        public ControlTreeContextItem ContextItem
        {
            get { return m_contextItem; }
        }

        //---------------------------------------------------------------------
        public string Argument
        {
            get { return m_argument; }
        }

        //---------------------------------------------------------------------
        public CallerInfo CallerInfo
        {
            get { return m_callerInfo; }
        }

        //---------------------------------------------------------------------
        public PropagationContext PropagationContext
        {
            get { return m_propagationContext; }
        }
    }

    //-------------------------------------------------------------------------
    class ControlExecuteContextItemEventArgs: EventArgs
    {
        private ControlExecuteContextItem m_command;

        //---------------------------------------------------------------------
        public ControlExecuteContextItemEventArgs(ControlExecuteContextItem command)
        {
            m_command = command;
        }

        //---------------------------------------------------------------------
        public ControlExecuteContextItem Command
        {
            get { return m_command; }
        }
    }
}
