using System;
using System.Globalization;

namespace Brimerel.Prometheus.Data
{
    /// <summary>
    /// Id of a subscriber (a watch cluster) of the instrument control tree. Equality, hash and order go
    /// by the id, so a subscriber that arrives deserialized from a client finds its mapping. Id 0 is no subscriber.
    /// </summary>
    [Serializable]
    public sealed class ControlSubscriber : IComparable<ControlSubscriber>
    {
        public ControlSubscriber(uint id)
        {
            m_id = id;
        }

        public static explicit operator uint(ControlSubscriber subscriber)
        {
            return subscriber.m_id;
        }

        public static bool operator ==(ControlSubscriber a, ControlSubscriber b)
        {
            return ReferenceEquals(a, b) || (!ReferenceEquals(a, null) && !ReferenceEquals(b, null) && a.m_id == b.m_id);
        }

        public static bool operator !=(ControlSubscriber a, ControlSubscriber b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return this == obj as ControlSubscriber;
        }

        public override int GetHashCode()
        {
            return m_id.GetHashCode();
        }

        /// <summary>
        /// Order by id; every subscriber comes after null.
        /// </summary>
        public int CompareTo(ControlSubscriber other)
        {
            return ReferenceEquals(other, null) ? 1 : m_id.CompareTo(other.m_id);
        }

        public override string ToString()
        {
            return "0x" + m_id.ToString("X8", CultureInfo.InvariantCulture);
        }

        private readonly uint m_id;
    }
}
