namespace Brimerel.Prometheus.Service.Core.InstrumentData
{
    /// <summary>
    /// The analog (A/D) device of a raw file: writes the values of the channels enabled in the A/D mask
    /// (bit 0 = first channel, bit 1 = second). Best effort: calls before Initialize or after closing are ignored.
    /// </summary>
    public sealed class VirtualAnalogMs
    {
        internal VirtualAnalogMs(RawFile rawFile, uint adMask)
        {
            m_rawFile = rawFile;
            m_adMask = adMask;
        }

        /// <summary>
        /// Start taking values for the acquisition of the header.
        /// </summary>
        public void Initialize(RawFileHeaderParser header)
        {
            m_initialized = true;
        }

        /// <summary>
        /// Append an "Anlg" record with the values (first and second A/D channel, null = none) of the enabled
        /// channels; nothing when none of them has a value.
        /// </summary>
        public void Write(double time, double?[] intensities)
        {
            int mask = 0;
            for (int i = 0; i < 2; i++)
            {
                if ((m_adMask & (1u << i)) != 0 && intensities[i] != null)
                {
                    mask |= 1 << i;
                }
            }
            if (!m_initialized || !m_rawFile.IsOpen || mask == 0)
            {
                return;
            }
            m_rawFile.WriteRecord("Anlg", writer =>
            {
                writer.Write(time);
                writer.Write(mask);
                for (int i = 0; i < 2; i++)
                {
                    if ((mask & (1 << i)) != 0)
                    {
                        writer.Write(intensities[i].Value);
                    }
                }
            });
            Records++;
        }

        internal int Records { get; private set; }

        private readonly RawFile m_rawFile;
        private readonly uint m_adMask;
        private bool m_initialized;
    }
}
