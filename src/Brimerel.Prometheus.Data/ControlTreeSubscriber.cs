using System;

namespace Brimerel.Prometheus.Data
{
    /// <summary>
    /// One watch entry: a subscriber and the node it watches. The subscriber is replaced when the
    /// service maps a client's subscriber onto its own.
    /// </summary>
    [Serializable]
    public sealed class ControlTreeSubscriber
    {
        public ControlTreeSubscriber(ControlSubscriber subscriber, ControlTreeHandle node)
        {
            m_subscriber = subscriber;
            m_node = node;
        }

        public ControlSubscriber Subscriber
        {
            get { return m_subscriber; }
            set { m_subscriber = value; }
        }

        public ControlTreeHandle Node
        {
            get { return m_node; }
        }

        /// <summary>
        /// "subscriber:node", e.g. "0x0000002A:Version".
        /// </summary>
        public override string ToString()
        {
            return m_subscriber + ":" + m_node;
        }

        private ControlSubscriber m_subscriber;
        private readonly ControlTreeHandle m_node;
    }
}
