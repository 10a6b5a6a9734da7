using System.Globalization;

namespace Brimerel.Prometheus.Service.Core.InstrumentData
{
    /// <summary>
    /// Parses an IdcAnalogTraces text: "Key=Value" pairs separated by ';' or line breaks, keys (case-insensitive)
    /// Time (minutes), AD1 and AD2 (first and second A/D channel), numbers in invariant format.
    /// </summary>
    public sealed class AnalogTracesParser
    {
        /// <summary>
        /// Parse a text; the values of the one before are dropped.
        /// </summary>
        public void Scan(string traceInfo)
        {
            Time = null;
            Intensities = new double?[2];
            foreach (string pair in (traceInfo ?? "").Split(';', '\r', '\n'))
            {
                int equals = pair.IndexOf('=');
                double value;
                if (equals < 0 || !double.TryParse(pair.Substring(equals + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                {
                    continue;
                }
                switch (pair.Substring(0, equals).Trim().ToUpperInvariant())
                {
                    case "TIME":
                        Time = value;
                        break;
                    case "AD1":
                        Intensities[0] = value;
                        break;
                    case "AD2":
                        Intensities[1] = value;
                        break;
                }
            }
        }

        /// <summary>Time of the values in minutes, null when the text has none.</summary>
        public double? Time { get; private set; }

        /// <summary>Values of the first and second A/D channel, null where the text has none.</summary>
        public double?[] Intensities { get; private set; } = new double?[2];
    }
}
