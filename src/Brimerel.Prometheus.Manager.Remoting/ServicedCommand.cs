using System;
using Brimerel.Prometheus.Cmd.Net.Urgent;

namespace Brimerel.Prometheus.Manager.Remoting
{
    /// <summary>
    /// Base of every command and reply that crosses to and from client programs.
    /// </summary>
    [Serializable]
    public abstract class ServicedCommand
    {
        /// <summary>
        /// Class of the log line of the command; null for the default.
        /// </summary>
        public MessageClass? LoggingClass { get; set; }

        public override string ToString()
        {
            return GetType().Name;
        }
    }

    /// <summary>
    /// A command for one instrument, routed by its merged id.
    /// </summary>
    [Serializable]
    public abstract class ServicedInstrumentCommand : ServicedCommand
    {
        protected ServicedInstrumentCommand(int id)
        {
            m_id = id;
        }

        public int Id
        {
            get { return m_id; }
        }

        public override string ToString()
        {
            return GetType().Name + "[" + m_id + "]";
        }

        private readonly int m_id;
    }

    /// <summary>
    /// A command the service handles itself (instrument management, BOOTP).
    /// </summary>
    [Serializable]
    public abstract class ServicedCoreCommand : ServicedCommand
    {
        /// <summary>
        /// The program that sent the command.
        /// </summary>
        public CallerInfo Caller
        {
            get { return m_caller; }
        }

        private readonly CallerInfo m_caller = CallerInfo.Current;
    }
}
