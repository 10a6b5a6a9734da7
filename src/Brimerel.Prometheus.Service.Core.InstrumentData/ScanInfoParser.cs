using System;

namespace Brimerel.Prometheus.Service.Core.InstrumentData
{
    /// <summary>
    /// Reads the spectrum chunk of a scan (chunk type InstrumentDataPacket.Data). Its layout, little-endian:
    /// f64 retention time in minutes | i32 point count n | n × (f64 m/z | f64 intensity); the chunk is
    /// exactly 12 + 16·n bytes. Stateless, so the raw files of a data server share one.
    /// </summary>
    public sealed class ScanInfoParser
    {
        /// <summary>
        /// Time and total intensity (sum of the intensities) of a spectrum chunk; false when the chunk does
        /// not have the layout.
        /// </summary>
        public bool TryRead(byte[] spectrum, out double time, out double totalIntensity)
        {
            time = 0;
            totalIntensity = 0;
            if (spectrum.Length < 12)
            {
                return false;
            }
            int count = BitConverter.ToInt32(spectrum, 8);
            if (count < 0 || spectrum.Length != 12 + 16L * count)
            {
                return false;
            }
            time = BitConverter.ToDouble(spectrum, 0);
            for (int i = 0; i < count; i++)
            {
                totalIntensity += BitConverter.ToDouble(spectrum, 12 + 16 * i + 8);
            }
            return true;
        }
    }
}
