using System;
using Brimerel.Prometheus.Cmd.Net.Urgent;

namespace Brimerel.Prometheus.Data
{
    /// <summary>
    /// Options of one execution of a context item: the message class of its audit message, whether it
    /// is urgent for the user interface, and a display name for a node without a well-known name.
    /// </summary>
    [Serializable]
    public sealed class PropagationContext
    {
        public MessageClass? PreferredMessageClass { get; set; }

        public bool UiRelatedOperation { get; set; }

        public string NodeName { get; set; }
    }
}
