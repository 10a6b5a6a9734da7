namespace Brimerel.Prometheus.Cmd
{
    /// <summary>
    /// The mailbox of a thread (IoNode, TCP server, core server).
    /// </summary>
    public class CommandQueue : NotifyingQueue<Command>
    {
        public CommandQueue(ChangedDataDelegate changed)
            : base(changed)
        {
        }
    }
}
