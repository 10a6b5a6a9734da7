using System;
using System.Globalization;

namespace Brimerel.Prometheus.Service
{
    /// <summary>
    /// Debug messages of one category. They are written to the standard error stream when
    /// collecting is on or when a message is forced; never to System.Diagnostics.Debug, whose
    /// listener feeds this class.
    /// </summary>
    public class DebugMsgBase
    {
        public DebugMsgBase(string category, bool collecting)
        {
            m_category = category;
            m_collecting = collecting;
        }

        /// <summary>
        /// Gets whether debug messages should be collected.
        /// </summary>
        public bool Collecting
        {
            get { return m_collecting; }
        }

        /// <summary>
        /// Record a message when collecting or when forced.
        /// </summary>
        public void Msg(string msg, bool force)
        {
            if (m_collecting || force)
            {
                Console.Error.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + m_category + ": " + msg);
            }
        }

        private readonly string m_category;
        private readonly bool m_collecting;
    }
}
