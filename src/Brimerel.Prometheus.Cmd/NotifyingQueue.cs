using System.Collections.Generic;

namespace Brimerel.Prometheus.Cmd
{
    /// <summary>
    /// A thread-safe FIFO that tells its owner whenever an item is added.
    /// </summary>
    /// <typeparam name="T">Type of the items</typeparam>
    public class NotifyingQueue<T>
    {
        /// <summary>
        /// Called after an item was added, outside the lock of the queue.
        /// </summary>
        public delegate void ChangedDataDelegate();

        public NotifyingQueue(ChangedDataDelegate changed)
        {
            m_changed = changed;
        }

        /// <summary>
        /// Add an item and notify the owner.
        /// </summary>
        public void Enqueue(T item)
        {
            lock (m_queue)
            {
                m_queue.Enqueue(item);
            }
            if (m_changed != null)
            {
                m_changed();
            }
        }

        /// <summary>
        /// Take every queued item, in order, and empty the queue.
        /// </summary>
        public T[] DequeueAll()
        {
            lock (m_queue)
            {
                T[] items = m_queue.ToArray();
                m_queue.Clear();
                return items;
            }
        }

        /// <summary>
        /// Drop every queued item.
        /// </summary>
        public void Clear()
        {
            lock (m_queue)
            {
                m_queue.Clear();
            }
        }

        private readonly Queue<T> m_queue = new Queue<T>();
        private readonly ChangedDataDelegate m_changed;
    }
}
