using System;

namespace Brimerel.Prometheus.Manager.Remoting
{
    /// <summary>
    /// Ask for the serialized initialization of the instrument (StringReply).
    /// </summary>
    [Serializable]
    public class GetInstrumentInitialization : ServicedInstrumentCommand
    {
        public GetInstrumentInitialization(int id)
            : base(id)
        {
        }
    }
}
