using System;

namespace Brimerel.Prometheus.Data
{
    /// <summary>
    /// An entry of a node's context menu, or a function of the node the service calls by name.
    /// </summary>
    [Serializable]
    public sealed class ControlTreeContextItem
    {
        private ControlTreeContextItem(string name, string title, string description, string userData)
        {
            m_name = name;
            m_title = title;
            m_description = description;
            m_userData = userData;
        }

        /// <summary>
        /// Make an item; false (and null) for a malformed one, which has no name.
        /// </summary>
        public static bool Create(string name, string title, string description, string userData, out ControlTreeContextItem item)
        {
            item = string.IsNullOrEmpty(name) ? null : new ControlTreeContextItem(name, title, description, userData);
            return item != null;
        }

        /// <summary>The command name, sent to the instrument when the item is executed.</summary>
        public string Name
        {
            get { return m_name; }
        }

        public string Title
        {
            get { return m_title; }
        }

        public string Description
        {
            get { return m_description; }
        }

        public string UserData
        {
            get { return m_userData; }
        }

        private readonly string m_name;
        private readonly string m_title;
        private readonly string m_description;
        private readonly string m_userData;
    }
}
