using System;

namespace Brimerel.Prometheus.Manager.Remoting
{
    /// <summary>
    /// Ask for the last start of an acquisition (StartAcquisitionInfoReply).
    /// </summary>
    [Serializable]
    public class GetStartAcquisitionInfo : ServicedInstrumentCommand
    {
        public GetStartAcquisitionInfo(int id)
            : base(id)
        {
        }
    }
}
