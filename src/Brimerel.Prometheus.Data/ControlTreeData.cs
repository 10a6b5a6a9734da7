using System;

namespace Brimerel.Prometheus.Data
{
    /// <summary>
    /// A value update of a watched node (IccView): status and three texts, the first being the value.
    /// </summary>
    [Serializable]
    public sealed class ControlTreeData
    {
        public ControlTreeData(ControlTreeSubscriber subscriber, DataStatus status, string value, string data2, string data3)
        {
            m_subscriber = subscriber;
            m_status = status;
            m_value = value;
            m_data2 = data2;
            m_data3 = data3;
        }

        public ControlTreeSubscriber Subscriber
        {
            get { return m_subscriber; }
        }

        public DataStatus Status
        {
            get { return m_status; }
        }

        public string Value
        {
            get { return m_value; }
        }

        /// <summary>The second text the instrument sent with the value.</summary>
        public string Data2
        {
            get { return m_data2; }
        }

        /// <summary>The third text the instrument sent with the value.</summary>
        public string Data3
        {
            get { return m_data3; }
        }

        private readonly ControlTreeSubscriber m_subscriber;
        private readonly DataStatus m_status;
        private readonly string m_value;
        private readonly string m_data2;
        private readonly string m_data3;
    }
}
