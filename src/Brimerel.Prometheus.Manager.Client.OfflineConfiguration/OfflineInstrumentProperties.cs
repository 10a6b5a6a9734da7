using System;
using System.Globalization;

namespace Brimerel.Prometheus.Manager.Client.OfflineConfiguration
{
    /// <summary>
    /// The properties of an instrument, from the string it sends as the value of its CoreProperties
    /// node and the registry keeps: <c>key=value</c> pairs separated by <c>;</c>, keys in any case,
    /// decimal values, unknown keys and bad values ignored:
    /// <c>InstrumentType</c> the model (see Data.SpecificInstrument.GetName), default 0;
    /// <c>AdMask</c> the A/D converters fitted, bit 0 the first, bit 1 the second, default 0.
    /// Canonical form, as <see cref="ToString"/> writes it: <c>InstrumentType=2;AdMask=3</c>.
    /// </summary>
    public sealed class OfflineInstrumentProperties
    {
        public OfflineInstrumentProperties()
        {
        }

        public OfflineInstrumentProperties(string properties)
        {
            Evaluate(properties);
        }

        public int InstrumentType { get; private set; }

        public uint AdMask { get; private set; }

        public bool HasFirstAd
        {
            get { return (AdMask & 1) != 0; }
        }

        public bool HasSecondAd
        {
            get { return (AdMask & 2) != 0; }
        }

        /// <summary>
        /// Take the values of <paramref name="properties"/>; what it does not give has its default.
        /// </summary>
        public void Evaluate(string properties)
        {
            InstrumentType = 0;
            AdMask = 0;
            foreach (string pair in (properties ?? "").Split(';'))
            {
                string[] parts = pair.Split(new[] { '=' }, 2);
                if (parts.Length != 2)
                {
                    continue;
                }
                string key = parts[0].Trim();
                string value = parts[1].Trim();
                int type;
                uint mask;
                if (key.Equals("InstrumentType", StringComparison.OrdinalIgnoreCase) &&
                    int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out type))
                {
                    InstrumentType = type;
                }
                else if (key.Equals("AdMask", StringComparison.OrdinalIgnoreCase) &&
                    uint.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out mask))
                {
                    AdMask = mask;
                }
            }
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "InstrumentType={0};AdMask={1}", InstrumentType, AdMask);
        }
    }
}
