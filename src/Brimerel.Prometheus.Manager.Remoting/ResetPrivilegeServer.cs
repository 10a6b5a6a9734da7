using System;

namespace Brimerel.Prometheus.Manager.Remoting
{
    /// <summary>
    /// Drop the licences clients added and reload the licence files.
    /// </summary>
    [Serializable]
    public class ResetPrivilegeServer : ServicedInstrumentCommand
    {
        public ResetPrivilegeServer(int id)
            : base(id)
        {
        }
    }
}
