/*
 * Carries the details of an instrument's last acquisition start back to a client as a serializable
 * reply whose fields are set once in the constructor and then only read.
 */
using System;

namespace Brimerel.Prometheus.Manager.Remoting
{
    /// <summary>
    /// The last start of an acquisition of an instrument.
    /// </summary>
    [Serializable]
    public class StartAcquisitionInfoReply : ServicedCommand
    {
        /// <summary>
        /// Derives from ServicedCommand, not ServicedInstrumentCommand, so the registry id is plain
        /// data here and does not route the reply; the inherited ToString prints only the type
        /// name, without this id. Values are stored unchecked.
        /// </summary>
        public StartAcquisitionInfoReply(int registryId, string initString, string tuneData, string trailer, string statusLog, string trueFileName, DateTime time)
        {
            m_registryId = registryId;
            m_initString = initString;
            m_tuneData = tuneData;
            m_trailer = trailer;
            m_statusLog = statusLog;
            m_trueFileName = trueFileName;
            m_time = time;
        }

        public int RegistryId
        {
            get { return m_registryId; }
        }

        public string InitString
        {
            get { return m_initString; }
        }

        public string TuneData
        {
            get { return m_tuneData; }
        }

        public string Trailer
        {
            get { return m_trailer; }
        }

        public string StatusLog
        {
            get { return m_statusLog; }
        }

        public string TrueFileName
        {
            get { return m_trueFileName; }
        }

        public DateTime Time
        {
            get { return m_time; }
        }

        private readonly int m_registryId;
        private readonly string m_initString;
        private readonly string m_tuneData;
        private readonly string m_trailer;
        private readonly string m_statusLog;
        private readonly string m_trueFileName;
        /// <summary>
        /// Kept as given, with the caller's DateTime kind.
        /// </summary>
        private readonly DateTime m_time;
    }
}
