using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Brimerel.Prometheus.Data;

namespace Brimerel.Prometheus.Service.Core.InstrumentData
{
    /// <summary>
    /// A raw file the data server writes for an acquisition. Format (little-endian): "ExRF" | i32 version 1 |
    /// records up to the end of the file, each i32 tag (4 ASCII characters) | i64 body length | body.
    /// Strings are i32 byte count (-1 = null) | UTF-8 bytes; key/value lists are i32 n | n × (key, value).
    /// <list type="bullet">
    /// <item>"File" (Save): key/values FileName, SampleName, Comment, MethodFile, InstrumentDirectory,
    /// RegistryName, InstrumentName | i64 method file length (-1 = none) | the method file's bytes.</item>
    /// <item>"Head" (VirtualMs.Initialize): the acquisition header's key/values | tune data, trailer, status log.</item>
    /// <item>"Scan" (one per scan): i32 chunk count | count × (i32 type | i64 size | bytes), copied from shared memory.</item>
    /// <item>"Anlg" (one per analog sample): f64 time in minutes | i32 mask of the stored channels (bit 0 =
    /// first A/D) | f64 value of each channel in the mask, first channel first.</item>
    /// <item>"End " (Close): i32 scans | i32 rejected scans | i32 analog records.</item>
    /// </list>
    /// </summary>
    public sealed class RawFile : IDisposable
    {
        /// <summary>
        /// Create the file; unless overwriting, an existing file is kept and the name gets the date and time
        /// (and a counter). ".raw" is added to a name without extension. <see cref="FileName"/> is the true name.
        /// </summary>
        public RawFile(string fullPath, bool overwrite, ScanInfoParser scanInfoParser, uint adMask)
        {
            string name = WithExtension(Path.GetFullPath(fullPath));
            string stamp = "_" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            for (int attempt = 0; m_stream == null; attempt++)
            {
                FileName = attempt == 0 ? name : Path.Combine(Path.GetDirectoryName(name),
                    Path.GetFileNameWithoutExtension(name) + stamp + (attempt > 1 ? "_" + attempt : "") + Path.GetExtension(name));
                try
                {
                    m_stream = new FileStream(FileName, overwrite ? FileMode.Create : FileMode.CreateNew, FileAccess.Write, FileShare.Read);
                }
                catch (IOException) when (!overwrite && File.Exists(FileName))
                {
                }
            }
            m_writer = new BinaryWriter(m_stream);
            m_writer.Write(Encoding.ASCII.GetBytes(Magic));
            m_writer.Write(1);
            m_ms = new VirtualMs(this, scanInfoParser);
            m_analogMs = new VirtualAnalogMs(this, adMask);
        }

        /// <summary>
        /// The name a raw file of the given name gets, null when that is not known in advance (no full
        /// path, or the file exists so the date and time will be added).
        /// </summary>
        public static string TrueFileNameOf(string rawFileName)
        {
            if (string.IsNullOrEmpty(rawFileName) || !Path.IsPathRooted(rawFileName))
            {
                return null;
            }
            string name = WithExtension(rawFileName);
            return File.Exists(name) ? null : name;
        }

        public string FileName { get; private set; }

        public string SampleName { get; set; }

        public string Comment { get; set; }

        /// <summary>
        /// Record the method and its context; a copy of the method file goes into the raw file if it is readable.
        /// </summary>
        public void SetMethodName(string methodFilePath, string instrumentDirectory, string registryName, string instrumentName)
        {
            m_methodFile = methodFilePath;
            m_instrumentDirectory = instrumentDirectory;
            m_registryName = registryName;
            m_instrumentName = instrumentName;
            try
            {
                m_method = File.ReadAllBytes(methodFilePath);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                m_method = null;
            }
        }

        /// <summary>
        /// Write the "File" record.
        /// </summary>
        public void Save(bool flush)
        {
            WriteRecord("File", writer =>
            {
                WritePairs(writer, new Dictionary<string, string>
                {
                    { "FileName", FileName }, { "SampleName", SampleName }, { "Comment", Comment },
                    { "MethodFile", m_methodFile }, { "InstrumentDirectory", m_instrumentDirectory },
                    { "RegistryName", m_registryName }, { "InstrumentName", m_instrumentName }
                });
                writer.Write(m_method == null ? -1L : m_method.LongLength);
                if (m_method != null)
                {
                    writer.Write(m_method);
                }
            });
            if (flush)
            {
                m_stream.Flush();
            }
        }

        public VirtualMs GetMs()
        {
            return m_ms;
        }

        public VirtualAnalogMs GetAnalogMS()
        {
            return m_analogMs;
        }

        /// <summary>
        /// Write the "End " record and close the file; null, or a warning about rejected scans.
        /// </summary>
        public string Close()
        {
            WriteRecord("End ", writer =>
            {
                writer.Write(m_ms.Scans);
                writer.Write(m_ms.Rejected);
                writer.Write(m_analogMs.Records);
            });
            Dispose();
            return m_ms.Rejected == 0 ? null : m_ms.Rejected + " scans rejected";
        }

        /// <summary>
        /// Close the file, keeping what has been written; never throws.
        /// </summary>
        public void Dispose()
        {
            if (m_stream != null)
            {
                try
                {
                    m_stream.Dispose();
                }
                catch (IOException)
                {
                }
                m_stream = null;
            }
        }

        /// <summary>
        /// Write the chromatogram of a raw file written by this class as text: one line per scan with a
        /// spectrum chunk (layout in <see cref="ScanInfoParser"/>), "time TAB total intensity" (time in minutes,
        /// invariant format). For the request server's convert, e.g. with chromatogramFileName = rawFileName +
        /// ".chromatogram". Throws InvalidDataException for a file that is not such a raw file.
        /// </summary>
        public static void WriteChromatogram(string rawFileName, string chromatogramFileName)
        {
            ScanInfoParser parser = new ScanInfoParser();
            List<string> lines = new List<string>();
            foreach (KeyValuePair<string, byte[]> record in ReadRecords(rawFileName))
            {
                if (record.Key != "Scan")
                {
                    continue;
                }
                BinaryReader reader = new BinaryReader(new MemoryStream(record.Value));
                for (int count = reader.ReadInt32(); count > 0; count--)
                {
                    int type = reader.ReadInt32();
                    byte[] data = reader.ReadBytes((int)reader.ReadInt64());
                    double time, total;
                    if (type == (int)InstrumentDataPacket.Data && parser.TryRead(data, out time, out total))
                    {
                        lines.Add(time.ToString("R", CultureInfo.InvariantCulture) + "\t" + total.ToString("R", CultureInfo.InvariantCulture));
                        break;
                    }
                }
            }
            File.WriteAllLines(chromatogramFileName, lines);
        }

        /// <summary>
        /// The complete records of a raw file (tag, body); a record cut short by a file not closed is left out.
        /// </summary>
        internal static IEnumerable<KeyValuePair<string, byte[]>> ReadRecords(string fileName)
        {
            using (BinaryReader reader = new BinaryReader(new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                Stream stream = reader.BaseStream;
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != Magic || stream.Length < 8 || reader.ReadInt32() != 1)
                {
                    throw new InvalidDataException(fileName + " is not a raw file of this service.");
                }
                while (stream.Length - stream.Position >= 12)
                {
                    string tag = Encoding.ASCII.GetString(reader.ReadBytes(4));
                    long length = reader.ReadInt64();
                    if (length < 0 || length > stream.Length - stream.Position)
                    {
                        yield break;
                    }
                    yield return new KeyValuePair<string, byte[]>(tag, reader.ReadBytes((int)length));
                }
            }
        }

        internal bool IsOpen
        {
            get { return m_stream != null; }
        }

        /// <summary>
        /// Append a record whose body the action writes.
        /// </summary>
        internal void WriteRecord(string tag, Action<BinaryWriter> writeBody)
        {
            if (m_stream == null)
            {
                throw new ObjectDisposedException(FileName, "The raw file is closed.");
            }
            MemoryStream body = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(body);
            writeBody(writer);
            writer.Flush();
            m_writer.Write(Encoding.ASCII.GetBytes(tag));
            m_writer.Write(body.Length);
            body.WriteTo(m_stream);
        }

        internal static void WriteString(BinaryWriter writer, string value)
        {
            byte[] bytes = value == null ? null : Encoding.UTF8.GetBytes(value);
            writer.Write(bytes == null ? -1 : bytes.Length);
            if (bytes != null)
            {
                writer.Write(bytes);
            }
        }

        internal static void WritePairs(BinaryWriter writer, ICollection<KeyValuePair<string, string>> pairs)
        {
            writer.Write(pairs.Count);
            foreach (KeyValuePair<string, string> pair in pairs)
            {
                WriteString(writer, pair.Key);
                WriteString(writer, pair.Value);
            }
        }

        private static string WithExtension(string name)
        {
            return Path.HasExtension(name) ? name : name + ".raw";
        }

        private const string Magic = "ExRF";
        private FileStream m_stream;
        private readonly BinaryWriter m_writer;
        private readonly VirtualMs m_ms;
        private readonly VirtualAnalogMs m_analogMs;
        private string m_methodFile;
        private string m_instrumentDirectory;
        private string m_registryName;
        private string m_instrumentName;
        private byte[] m_method;
    }
}
