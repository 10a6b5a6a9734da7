using System;

namespace Brimerel.Prometheus.Manager.Remoting
{
    /// <summary>
    /// Ask for the properties string of the instrument (StringReply).
    /// </summary>
    [Serializable]
    public class GetInstrumentProperties : ServicedInstrumentCommand
    {
        public GetInstrumentProperties(int id)
            : base(id)
        {
        }
    }
}
