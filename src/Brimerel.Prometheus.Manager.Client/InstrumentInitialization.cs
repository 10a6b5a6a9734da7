using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Brimerel.Exactive.Licensing;
using Brimerel.Prometheus.Manager.Client.OfflineConfiguration;

namespace Brimerel.Prometheus.Manager.Client
{
    /// <summary>
    /// What a client needs of an instrument when the instrument is away: its settings, licences and
    /// static configuration. Kept in the registry (LastKnownInstrumentInitialization) and handed to
    /// clients as text: the line "&lt;family&gt; &lt;format version&gt;", then one line
    /// "key=value" per entry in ordinal key order ("Setting.&lt;name&gt;", "License.&lt;name&gt;" =
    /// expiry in UTC ticks, "Configuration.&lt;file&gt;"); backslash, =, CR and LF are escaped by a backslash.
    /// The same content always gives the same text.
    /// </summary>
    public sealed class InstrumentInitialization
    {
        public InstrumentInitialization(InstrumentStaticConfiguration configuration, LicenseDescriptionDictionary licenses,
            IIdInstrumentSettings settings)
        {
            m_licenses = licenses ?? new LicenseDescriptionDictionary();
            foreach (KeyValuePair<string, LicenseDescription> license in m_licenses)
            {
                m_values[LicensePrefix + license.Key] = license.Value.Timeout.Ticks.ToString(CultureInfo.InvariantCulture);
            }
            if (configuration != null)
            {
                foreach (KeyValuePair<string, string> file in configuration.GetValues(settings.ServerId))
                {
                    m_values["Configuration." + file.Key] = file.Value;
                }
            }
            AddSetting("Id", settings.Id);
            AddSetting("Name", settings.Name);
            AddSetting("BasePort", settings.BasePort);
            AddSetting("InstrumentPath", settings.InstrumentPath);
            AddSetting("LogPath", settings.LogPath);
            AddSetting("MacAddress", settings.MacAddress);
            AddSetting("NetworkAddress", settings.NetworkAddress);
            AddSetting("MaxAuditRecordLength", settings.MaxAuditRecordLength);
            AddSetting("PublicName", settings.PublicName);
            AddSetting("Properties", settings.Properties);
        }

        private InstrumentInitialization()
        {
            m_licenses = new LicenseDescriptionDictionary();
        }

        /// <summary>
        /// The instrument's licences; empty when none are known.
        /// </summary>
        public LicenseDescriptionDictionary Licenses
        {
            get { return m_licenses; }
        }

        public string Serialize(string family)
        {
            StringBuilder text = new StringBuilder(family + " " + FormatVersion + "\n");
            foreach (KeyValuePair<string, string> entry in m_values)
            {
                text.Append(Escape(entry.Key)).Append('=').Append(Escape(entry.Value)).Append('\n');
            }
            return text.ToString();
        }

        /// <summary>
        /// Read a text <see cref="Serialize"/> wrote for <paramref name="family"/>. Anything else (null,
        /// another family, garbage) gives an empty initialization and a null version.
        /// </summary>
        public static InstrumentInitialization Deserialize(string text, string family, out Version version)
        {
            InstrumentInitialization result = new InstrumentInitialization();
            string[] lines = (text ?? "").Split('\n');
            version = null;
            if (!lines[0].StartsWith(family + " ", StringComparison.Ordinal) ||
                !Version.TryParse(lines[0].Substring(family.Length + 1), out version))
            {
                return result;
            }
            for (int i = 1; i < lines.Length; i++)
            {
                string key;
                string value;
                long ticks;
                if (!Unescape(lines[i], out key, out value))
                {
                    continue;
                }
                if (key.StartsWith(LicensePrefix, StringComparison.Ordinal))
                {
                    if (!long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out ticks) || ticks > DateTime.MaxValue.Ticks)
                    {
                        continue;
                    }
                    result.m_licenses[key.Substring(LicensePrefix.Length)] = new LicenseDescription(new DateTime(ticks, DateTimeKind.Utc));
                }
                result.m_values[key] = value;
            }
            return result;
        }

        private void AddSetting(string name, object value)
        {
            if (value != null)
            {
                m_values["Setting." + name] = Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        private static string Escape(string text)
        {
            return text.Replace("\\", "\\\\").Replace("=", "\\=").Replace("\r", "\\r").Replace("\n", "\\n");
        }

        /// <summary>
        /// Split an escaped "key=value" line at its first unescaped '='.
        /// </summary>
        private static bool Unescape(string line, out string key, out string value)
        {
            StringBuilder part = new StringBuilder();
            key = null;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '\\' && i + 1 < line.Length)
                {
                    c = line[++i];
                    part.Append(c == 'n' ? '\n' : c == 'r' ? '\r' : c);
                }
                else if (c == '=' && key == null)
                {
                    key = part.ToString();
                    part.Clear();
                }
                else
                {
                    part.Append(c);
                }
            }
            value = part.ToString();
            return key != null;
        }

        private const string LicensePrefix = "License.";
        private static readonly Version FormatVersion = new Version(1, 0);
        private readonly LicenseDescriptionDictionary m_licenses;
        private readonly SortedDictionary<string, string> m_values = new SortedDictionary<string, string>(StringComparer.Ordinal);
    }
}
