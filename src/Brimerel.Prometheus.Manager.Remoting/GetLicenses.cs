using System;

namespace Brimerel.Prometheus.Manager.Remoting
{
    /// <summary>
    /// Ask for the licences of the instrument (GetLicensesReply).
    /// </summary>
    [Serializable]
    public class GetLicenses : ServicedInstrumentCommand
    {
        public GetLicenses(int id)
            : base(id)
        {
        }
    }
}
