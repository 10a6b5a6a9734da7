using System;
using System.Collections.Generic;
using System.Text;

using Brimerel.Prometheus.Cmd.Net.InstrumentControl;
using Brimerel.Prometheus.Data;
using Brimerel.Prometheus.IO;

namespace Brimerel.Prometheus.Service.Cmd.Net.InstrumentControl
{
    /// <summary>
    /// Class representing:  
    ///   Definition for a 'Control Tree Unsubscribe' command that will be sent to the Service.
    /// </summary>
    internal class ControlUnsubscribe : BaseCommand
    {

        #region Constructors and Factory-method

        /// <summary>
        /// Kept by reference, not copied; handlers see the caller's list as it is when they run.
        /// </summary>
        private List<ControlTreeSubscriber> m_watchList;
        private CallerInfo m_callerInfo;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="connection">The connection interface.</param>
        /// <param name="watchList">The list of enity's to unsubscribe from.</param>
        /// <param name="callerInfo">The caller information.</param>
        public ControlUnsubscribe(Connection connection, List<ControlTreeSubscriber> watchList, CallerInfo callerInfo) : base(connection)
        {
            // Nothing is checked here: a null watchList is accepted and is simply left out of
            // DebugDescription.
            m_watchList = watchList;
            m_callerInfo = callerInfo;
        }

        #endregion Constructors and Factory-method

        #region Methods

        /// <summary>
        /// The event that must be processed for the command to be handled.
        /// </summary>
        private static event ControlUnsubscribeEventHandler m_handler;

        /// <summary>
        /// Add/Remove-Observer for the command event.
        /// </summary>
        public static event ControlUnsubscribeEventHandler Handler
        {
            // The event is static for the whole class, so every registered handler receives each
            // ControlUnsubscribe, whatever connection it came from.
            add { m_handler += value; }
            remove { m_handler -= value; }
        }

        /// <summary>
        /// Method is called when the command is executed when it is received.
        /// The application itself must specify what should happen here and
        /// should also call Done() or ResponsePending() to finish command at the end.
        /// </summary>
        public override void Fire()
        {
            // Normally here no further action is required, since it is
            // the task of the application (or the EventHandler) to create,
            // add, properly set and Execute() the answer.

            DebugFire();

            // Now make sure that COMMAND EventHandler will be warned
            if (m_handler != null)
                m_handler(this, new ControlUnsubscribeEventArgs(this));
        }

        /// <summary>
        /// Method is called after the commmand has been sent and an answer
        /// has been received (unattended mode).
        /// Since this is a formal command without any specific functionality
        /// you do not need to care about it. In the case that the command
        /// is derived from BaseCommand you don't even need to overwrite this method,
        /// simply delete it. Other commands might use it however...
        /// </summary>
        public override void Revealed()
        {
            // Nothing special do to here.
        }

        #endregion Methods

        #region Properties

        /// <summary>
        /// Gets a debug description of the command.
        /// </summary>
        public override string DebugDescription
        {
            get
            {
                // Append command type name + ID + NetId
                StringBuilder builder = new StringBuilder(256);
                // Command type name
                builder.Append(GetType().Name);
                // Produces e.g. "ControlUnsubscribe[12n3, <connection> from a, b]", the same
                // layout as ControlSubscribe except for the word "from".
                builder.Append('[');
                builder.Append(Id);
                if (NetId != null)
                {
                    builder.Append('n');
                    // The "?? 0" never takes effect here, since NetId was just checked for null.
                    builder.Append(NetId ?? 0);
                }
                builder.Append(", ");
                // Connection
                if (Connection != null)
                {
                    builder.Append(Connection.DebugString);
                }

                // View list
                if (WatchList != null)
                {
                    builder.Append(" from ");
                    // Empty before the first entry so ", " is written only between entries; an
                    // empty list leaves " from " directly followed by "]".
                    string separator = String.Empty;
                    foreach (ControlTreeSubscriber subscriber in WatchList)
                    {
                        builder.Append(separator);
                        builder.Append(subscriber);
                        separator = ", ";
                    }
                }

                builder.Append(']');
                return builder.ToString();
            }
        }

        /// <summary>
        /// The entities that should be watched. 
        /// </summary>
        public List<ControlTreeSubscriber> WatchList
        {
            get
            {
                // Returns the list given to the constructor unchanged, possibly null.
                return m_watchList;
            }
        }

        /// <summary>
        /// Gets the caller information.
        /// </summary>
        public CallerInfo CallerInfo
        {
            get
            {
                // The caller information passed to the constructor, possibly null.
                return m_callerInfo;
            }
        }

        #endregion Properties

    }


    /// <summary>
    /// Class representing:  
    ///   The event arguments coming with the ControlUnsbscribe command when fired.
    /// 
    /// </summary>
    internal class ControlUnsubscribeEventArgs : EventArgs
    {
        private ControlUnsubscribe m_command;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="command">The command object for the upcoming command.</param>
        public ControlUnsubscribeEventArgs(ControlUnsubscribe command)
        {
            // Handlers reach the whole command, including WatchList and CallerInfo, through this
            // reference.
            m_command = command;
        }

        #region Properties

        /// <summary>
        /// Gets the command.
        /// </summary>
        public ControlUnsubscribe Command
        {
            get
            {
                return m_command;
            }
        }

        #endregion Properties
    }

}
