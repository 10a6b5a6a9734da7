/*
 * A serializable reply that carries an instrument's licence dictionary to the client; the
 * constructor keeps the reference it is given, with no null check, and the property returns it
 * unchanged.
 */
using System;
using Brimerel.Exactive.Licensing;

namespace Brimerel.Prometheus.Manager.Remoting
{
    /// <summary>
    /// The licences of an instrument.
    /// </summary>
    [Serializable]
    public class GetLicensesReply : ServicedCommand
    {
        public GetLicensesReply(LicenseDescriptionDictionary licenses)
        {
            m_licenses = licenses;
        }

        public LicenseDescriptionDictionary Licenses
        {
            get { return m_licenses; }
        }

        private readonly LicenseDescriptionDictionary m_licenses;
    }
}
