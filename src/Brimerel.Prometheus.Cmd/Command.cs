using System;
using System.Threading;

namespace Brimerel.Prometheus.Cmd
{
    /// <summary>
    /// The unit of work passed between threads through command queues. The dequeuing thread calls
    /// <see cref="Fire"/>, which raises the handlers of the command, and then <see cref="Revealed"/>.
    /// </summary>
    public abstract class Command
    {
        /// <summary>
        /// Constructor, stamps the command with a unique id and its creation time.
        /// </summary>
        protected Command()
        {
            m_id = (ulong)Interlocked.Increment(ref s_lastId);
            m_creationTime = GetNow();
        }

        /// <summary>
        /// Current time as UTC file time ticks, the clock of <see cref="CreationTime"/>.
        /// </summary>
        public static long GetNow()
        {
            return DateTime.UtcNow.ToFileTimeUtc();
        }

        /// <summary>
        /// Raise the handlers registered for this type of command.
        /// </summary>
        public abstract void Fire();

        /// <summary>
        /// Post-processing after every handler has seen the command.
        /// </summary>
        public abstract void Revealed();

        /// <summary>
        /// Description of the command (name, attributes) for debugging and logging.
        /// </summary>
        public virtual string DebugDescription
        {
            get { return GetType().Name + "[" + Id + "]"; }
        }

        /// <summary>
        /// Unique id of the command; network commands carry the request id of the partner.
        /// </summary>
        public ulong Id
        {
            get { return m_id; }
            protected set { m_id = value; }
        }

        /// <summary>
        /// Creation time as UTC file time ticks.
        /// </summary>
        public long CreationTime
        {
            get { return m_creationTime; }
        }

        /// <summary>
        /// Creation time (UTC).
        /// </summary>
        public DateTime Time
        {
            get { return DateTime.FromFileTimeUtc(m_creationTime); }
        }

        private static long s_lastId;
        private ulong m_id;
        private long m_creationTime;
    }
}
