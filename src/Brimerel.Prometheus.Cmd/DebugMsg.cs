namespace Brimerel.Prometheus.Cmd
{
    /// <summary>
    /// Debug message sink of the command layer, category "Cmd".
    /// </summary>
    public static class DebugMsg
    {
        /// <summary>
        /// Gets whether debug messages should be collected.
        /// </summary>
        public static bool Collecting
        {
            get { return m_base.Collecting; }
        }

        /// <summary>
        /// Inserts a debug message.
        /// </summary>
        public static void Msg(string message)
        {
            m_base.Msg(message, false);
        }

        private static Brimerel.Prometheus.Service.DebugMsgBase m_base = new Brimerel.Prometheus.Service.DebugMsgBase("Cmd", false);
    }
}
