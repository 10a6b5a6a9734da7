using System;
using System.Diagnostics;
using System.Text;

namespace Brimerel.Prometheus
{
    /// <summary>
    /// Who caused a command or a message: a program on a machine, or the instrument.
    /// </summary>
    [Serializable]
    public sealed class CallerInfo
    {
        /// <summary>
        /// Formats of <see cref="ToString(Format)"/>.
        /// </summary>
        public enum Format
        {
            /// <summary>Short form for log lines.</summary>
            Brief,
            /// <summary>Everything known, in one line.</summary>
            SingleLine
        }

        private CallerInfo(string application, string user, string machine, int processId)
        {
            m_application = application;
            m_user = user;
            m_machine = machine;
            m_processId = processId;
        }

        /// <summary>
        /// The program that runs this code.
        /// </summary>
        public static CallerInfo Current
        {
            get { return s_current; }
        }

        /// <summary>
        /// The instrument itself.
        /// </summary>
        public static CallerInfo Instrument
        {
            get { return s_instrument; }
        }

        /// <summary>
        /// Describe the caller in the given format.
        /// </summary>
        public string ToString(Format format)
        {
            if (format == Format.Brief)
            {
                return "[From=" + m_application + "]";
            }
            StringBuilder builder = new StringBuilder(m_application);
            if (m_user != null)
            {
                builder.AppendFormat(" ({0}@{1}, process {2})", m_user, m_machine, m_processId);
            }
            return builder.ToString();
        }

        public override string ToString()
        {
            return ToString(Format.SingleLine);
        }

        private static readonly CallerInfo s_current = new CallerInfo(AppDomain.CurrentDomain.FriendlyName,
            Environment.UserName, Environment.MachineName, Process.GetCurrentProcess().Id);
        private static readonly CallerInfo s_instrument = new CallerInfo("Instrument", null, null, 0);
        private readonly string m_application;
        private readonly string m_user;
        private readonly string m_machine;
        private readonly int m_processId;
    }
}
