namespace Brimerel.Prometheus.Service
{
    /// <summary>
    /// Status texts of the dispatcher.
    /// </summary>
    internal static class Messages
    {
        /// <summary>
        /// A client went away: {0} its transport, {1} its client id, {2} its signature.
        /// </summary>
        public const string LostApplication = "Lost application {1} ({2}) on transport {0}";

        /// <summary>
        /// A client came: {0} its transport, {1} its client id, {2} the caller.
        /// </summary>
        public const string NewApplication = "New application {1} ({2}) on transport {0}";

        /// <summary>
        /// Followed by "instrument: command".
        /// </summary>
        public const string ExecutingServiceCommand = "Executing service command for ";
    }
}
