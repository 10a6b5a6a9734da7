using System.IO;
using Brimerel.Prometheus.Cmd.Net;
using Brimerel.Prometheus.Data;

namespace Brimerel.Prometheus.Service.Core.InstrumentData
{
    /// <summary>
    /// The mass spectrometer device of a raw file: writes the acquisition header and the scans.
    /// </summary>
    public sealed class VirtualMs
    {
        internal VirtualMs(RawFile rawFile, ScanInfoParser scanInfoParser)
        {
            m_rawFile = rawFile;
            m_scanInfoParser = scanInfoParser;
        }

        /// <summary>
        /// Write the "Head" record (header and the three description texts, any may be null); null on
        /// success, else the error, and the device stays not writable.
        /// </summary>
        public string Initialize(RawFileHeaderParser header, string tuneData, string trailer, string statusLog)
        {
            try
            {
                m_rawFile.WriteRecord("Head", writer =>
                {
                    RawFile.WritePairs(writer, header.Values);
                    RawFile.WriteString(writer, tuneData);
                    RawFile.WriteString(writer, trailer);
                    RawFile.WriteString(writer, statusLog);
                });
            }
            catch (IOException ex)
            {
                return "Cannot write the acquisition header: " + ex.Message;
            }
            m_initialized = true;
            return null;
        }

        /// <summary>
        /// True after a successful Initialize while the file is open.
        /// </summary>
        public bool Writable
        {
            get { return m_initialized && m_rawFile.IsOpen; }
        }

        /// <summary>
        /// Append a "Scan" record with a copy of every chunk. A scan whose spectrum chunk does not have the
        /// layout of <see cref="ScanInfoParser"/> is rejected.
        /// </summary>
        public ReplyStatus Write(ScanInfo scan, out string errorDescription)
        {
            byte[][] data = new byte[scan.Count][];
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = scan.CopyData(i);
                double time, total;
                if (scan.ChunkType(i) == (int)InstrumentDataPacket.Data && !m_scanInfoParser.TryRead(data[i], out time, out total))
                {
                    Rejected++;
                    errorDescription = "Scan rejected, its spectrum is malformed.";
                    return ReplyStatus.Fail;
                }
            }
            m_rawFile.WriteRecord("Scan", writer =>
            {
                writer.Write(data.Length);
                for (int i = 0; i < data.Length; i++)
                {
                    writer.Write(scan.ChunkType(i));
                    writer.Write(data[i].LongLength);
                    writer.Write(data[i]);
                }
            });
            Scans++;
            errorDescription = null;
            return ReplyStatus.Success;
        }

        internal int Scans { get; private set; }

        internal int Rejected { get; private set; }

        private readonly RawFile m_rawFile;
        private readonly ScanInfoParser m_scanInfoParser;
        private bool m_initialized;
    }
}
