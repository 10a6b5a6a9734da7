/*
 * Immutable, serializable record of one node reported to a watch entry: the entry with subscriber
 * and node handle, the parent's handle, the flags as received and the node's name.
 */
using System;

namespace Brimerel.Prometheus.Data
{
    /// <summary>
    /// One node of the instrument control tree (IccStructure): the node, its parent, flags and name.
    /// </summary>
    [Serializable]
    public sealed class ControlTreeStructure
    {
        public ControlTreeStructure(ControlTreeSubscriber subscriber, ControlTreeHandle parent, StructureInfo info, string name)
        {
            m_subscriber = subscriber;
            m_parent = parent;
            m_info = info;
            m_name = name;
        }

        public ControlTreeSubscriber Subscriber
        {
            get { return m_subscriber; }
        }

        public ControlTreeHandle Parent
        {
            get { return m_parent; }
        }

        public StructureInfo Info
        {
            get { return m_info; }
        }

        /// <summary>
        /// The name given to the constructor; the node's own handle is the one inside Subscriber.
        /// </summary>
        public string NodeName
        {
            get { return m_name; }
        }

        private readonly ControlTreeSubscriber m_subscriber;
        private readonly ControlTreeHandle m_parent;
        private readonly StructureInfo m_info;
        private readonly string m_name;
    }
}
