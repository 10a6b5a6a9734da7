/*
 * Issues ids from a running counter under a lock on the set of ids in use, skipping 0 and taken
 * ids, and frees ids on deletion.
 */
using System.Collections.Generic;

namespace Brimerel.Prometheus.Data
{
    /// <summary>
    /// Hands out service-wide unique, non-zero subscriber ids; deleted ids may be handed out again. Thread-safe.
    /// </summary>
    public sealed class SubscriberPool
    {
        public ControlSubscriber CreateSubscriber()
        {
            lock (m_used)
            {
                do
                {
                    // After wrapping past uint.MaxValue the counter reaches 0, which is skipped;
                    // with 6 in use and the counter at 5, the next id is 7.
                    ++m_runner;
                } while (m_runner == 0 || m_used.Contains(m_runner));
                m_used.Add(m_runner);
                return new ControlSubscriber(m_runner);
            }
        }

        public bool DeleteSubscriber(ControlSubscriber subscriber)
        {
            lock (m_used)
            {
                // False for null or an id not currently in use.
                return subscriber != null && m_used.Remove((uint)subscriber);
            }
        }

        private readonly HashSet<uint> m_used = new HashSet<uint>();
        private uint m_runner;
    }
}
