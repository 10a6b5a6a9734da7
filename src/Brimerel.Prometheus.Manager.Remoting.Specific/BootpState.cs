using System;

namespace Brimerel.Prometheus.Manager.Remoting.Specific
{
    /// <summary>
    /// Ask for the state of the BOOTP server (StringReply).
    /// </summary>
    [Serializable]
    public class BootpState : ServicedCoreCommand
    {
        public BootpState()
        {
        }
    }
}
