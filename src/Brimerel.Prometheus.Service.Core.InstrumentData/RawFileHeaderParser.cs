using System;
using System.Collections.Generic;

namespace Brimerel.Prometheus.Service.Core.InstrumentData
{
    /// <summary>
    /// Parses the acquisition header, the DataNameList text of IdcStart: lines "Key=Value", keys
    /// case-insensitive. Known keys are InstrumentName, StartRunInitiated (present when Xcalibur writes the
    /// raw file), RawFileName, MethodFileName, SampleName and Comment; every pair is kept for the raw file.
    /// </summary>
    public sealed class RawFileHeaderParser
    {
        /// <summary>
        /// Parse a header; the values of the one before are dropped. Null is an empty header.
        /// </summary>
        public void Scan(string initString)
        {
            m_values.Clear();
            foreach (string line in (initString ?? "").Split('\r', '\n'))
            {
                int equals = line.IndexOf('=');
                if (equals > 0)
                {
                    m_values[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public string InstrumentName
        {
            get { return Get("InstrumentName"); }
            set { m_values["InstrumentName"] = value; }
        }

        public string StartRunInitiated
        {
            get { return Get("StartRunInitiated"); }
        }

        public string RawFileName
        {
            get { return Get("RawFileName"); }
        }

        public string MethodFileName
        {
            get { return Get("MethodFileName"); }
        }

        public string SampleName
        {
            get { return Get("SampleName"); }
        }

        public string Comment
        {
            get { return Get("Comment"); }
        }

        /// <summary>
        /// All pairs of the header.
        /// </summary>
        internal ICollection<KeyValuePair<string, string>> Values
        {
            get { return m_values; }
        }

        private string Get(string key)
        {
            string value;
            return m_values.TryGetValue(key, out value) ? value : null;
        }

        private readonly Dictionary<string, string> m_values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }
}
