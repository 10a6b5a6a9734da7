using System;
using System.Globalization;
using System.ServiceProcess;
using System.Windows.Forms;
using Brimerel.Prometheus.Manager.Remoting;

namespace Brimerel.Prometheus.Service
{
    /// <summary>
    /// Provides static debug message providers for the service.
    /// </summary>
    public static class DebugMsg
    {
        /// <summary>
        /// Gets whether debug messages should be collected.
        /// </summary>
        public static bool Collecting
        {
            get
            {
                return m_base.Collecting;
            }
        }

        /// <summary>
        /// Inserts a debug message in the queue.
        /// </summary>
        /// <param name="msg">The message to be inserted.</param>
        public static void Msg(string msg, bool force)
        {
            m_base.Msg(msg, force);
        }

        /// <summary>
        /// Inserts a debug message in the queue.
        /// </summary>
        /// <param name="msg">The message to be inserted.</param>
        public static void ServiceMsg(string msg)
        {
            // Service messages always pass force as true to the shared base.
            Msg(msg, true);
        }

        /// <summary>
        /// Inserts a debug message in the queue. The message is formatted using
        /// the specified format and arguments.
        /// </summary>
        /// <param name="fmt">The format of the message to be inserted.</param>
        /// <param name="args">The arguments for the format specifier.</param>
        public static void ServiceMsg(string fmt, params object[] args)
        {
            // The invariant culture keeps the formatted text independent of the machine's locale.
            // String.Format throws FormatException when fmt refers to an argument that is missing.
            Msg(String.Format(CultureInfo.InvariantCulture, fmt, args), true);
        }

        /// <summary>
        /// One shared instance serves all callers of this static class.
        /// </summary>
        private static DebugMsgBase m_base = new DebugMsgBase("Service", false);
    }
}
