/*
 * Identifies a control tree node by a 64-bit value and compares, hashes and formats handles by
 * that value alone, so copies made anywhere are interchangeable. The statics are built from the
 * WellKnownNode members, so a handle and the enum member share one number and convert both ways by
 * casting. ToString prefers the enum member name and falls back to hex.
 */
using System;
using System.Globalization;

namespace Brimerel.Prometheus.Data
{
    /// <summary>
    /// Id of a node in the instrument control tree; the default value is the root.
    /// </summary>
    [Serializable]
    public struct ControlTreeHandle
    {
        public static readonly ControlTreeHandle Root = new ControlTreeHandle((ulong)WellKnownNode.Root);
        public static readonly ControlTreeHandle Version = new ControlTreeHandle((ulong)WellKnownNode.Version);
        public static readonly ControlTreeHandle UserRole = new ControlTreeHandle((ulong)WellKnownNode.UserRole);
        public static readonly ControlTreeHandle Properties = new ControlTreeHandle((ulong)WellKnownNode.CoreProperties);
        public static readonly ControlTreeHandle ConsoleMessage = new ControlTreeHandle((ulong)WellKnownNode.ConsoleMessage);
        public static readonly ControlTreeHandle VirtualInstrument = new ControlTreeHandle((ulong)WellKnownNode.VirtualInstrument);
        public static readonly ControlTreeHandle Procedures = new ControlTreeHandle((ulong)WellKnownNode.Procedures);
        public static readonly ControlTreeHandle Acquisition = new ControlTreeHandle((ulong)WellKnownNode.Acquisition);
        public static readonly ControlTreeHandle TuneFile = new ControlTreeHandle((ulong)WellKnownNode.TuneFile);
        public static readonly ControlTreeHandle MethodValidation = new ControlTreeHandle((ulong)WellKnownNode.MethodValidation);

        public ControlTreeHandle(ulong value)
        {
            m_value = value;
        }

        public static explicit operator ulong(ControlTreeHandle handle)
        {
            return handle.m_value;
        }

        /// <summary>
        /// The cast is unchecked: a handle of any other node gives a WellKnownNode value that names
        /// no member.
        /// </summary>
        public static explicit operator WellKnownNode(ControlTreeHandle handle)
        {
            return (WellKnownNode)handle.m_value;
        }

        public static bool operator ==(ControlTreeHandle a, ControlTreeHandle b)
        {
            return a.m_value == b.m_value;
        }

        public static bool operator !=(ControlTreeHandle a, ControlTreeHandle b)
        {
            return a.m_value != b.m_value;
        }

        public override bool Equals(object obj)
        {
            // Only a boxed ControlTreeHandle can be equal; a boxed ulong of the same value is not.
            return obj is ControlTreeHandle && ((ControlTreeHandle)obj).m_value == m_value;
        }

        public override int GetHashCode()
        {
            return m_value.GetHashCode();
        }

        public bool IsRoot
        {
            // True for default(ControlTreeHandle) as well, since Root is 0.
            get { return m_value == (ulong)WellKnownNode.Root; }
        }

        /// <summary>
        /// Name of a well-known node, null for any other node.
        /// </summary>
        public string GetKnownName()
        {
            // m_value is a ulong, which matches the enum's underlying type as Enum.IsDefined
            // requires.
            return Enum.IsDefined(typeof(WellKnownNode), m_value) ? ((WellKnownNode)m_value).ToString() : null;
        }

        public override string ToString()
        {
            // Unpadded hex for other nodes, for example 0x1234 gives "0x1234", while 0 gives
            // "Root".
            return GetKnownName() ?? "0x" + m_value.ToString("X", CultureInfo.InvariantCulture);
        }

        private readonly ulong m_value;
    }
}
