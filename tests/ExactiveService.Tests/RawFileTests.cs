/*
 * Each test works in a new temp directory that Dispose deletes. A RawFile is opened under a name,
 * given its header through Save and the Initialize calls, fed scans through GetMs and analog
 * values through GetAnalogMS, and closed; Close returns null or an error summary.
 * RawFile.ReadRecords then yields the records as (key, body) pairs. WriteScan, Chunk and Spectrum
 * build scans in shared memory the way the data interpreter receives them. Body, ReadString and
 * ReadPairs decode record bodies, where a string is an int32 length followed by UTF-8 bytes (a
 * negative length means null) and a pair list is a count followed by key and value strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Brimerel.Prometheus.Cmd.Net;
using Brimerel.Prometheus.Data;
using Brimerel.Prometheus.Data.SharedMemory;
using Brimerel.Prometheus.Service.Core.InstrumentData;
using Xunit;

namespace ExactiveService.Tests
{
    /// <summary>
    /// The raw-file writer driven in DataServer's order, and the chromatogram the request server reads from it.
    /// </summary>
    public class RawFileTests : IDisposable
    {
        public RawFileTests()
        {
            m_directory = Path.Combine(Path.GetTempPath(), "RawFileTests" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(m_directory);
        }

        public void Dispose()
        {
            Directory.Delete(m_directory, true);
        }

        [Fact]
        public void AcquisitionStoresHeaderScansAndAnalogValuesOfTheMask()
        {
            string method = Path.Combine(m_directory, "m.meth");
            File.WriteAllText(method, "method");
            var header = new RawFileHeaderParser();
            // InstrumentName is given empty in the header text and set afterwards, and the stored
            // Head record has the later value; the text has no StartRunInitiated key, so that
            // value is null.
            header.Scan("RawFileName=run\r\nSampleName=S1\r\nComment=C1\r\nMethodFileName=m.meth\r\nInstrumentName=");
            header.InstrumentName = "Exactive 7";
            Assert.Null(header.StartRunInitiated);
            var scans = new List<byte[]>();
            string fileName;
            using (var raw = new RawFile(Path.Combine(m_directory, header.RawFileName), false, new ScanInfoParser(), 1u))
            {
                fileName = raw.FileName;
                raw.SetMethodName(method, m_directory, "Registry7", "Exactive 7");
                raw.SampleName = header.SampleName;
                raw.Comment = header.Comment;
                raw.Save(true);
                // Initialize returns null on success; the "tune" and "trailer" strings and the
                // null end up in the Head record after its pairs.
                Assert.Null(raw.GetMs().Initialize(header, "tune", "trailer", null));
                raw.GetAnalogMS().Initialize(header);
                foreach (byte[] spectrum in new[] { Spectrum(0.5, 10, 5), Spectrum(1.0, 7) })
                {
                    Assert.True(raw.GetMs().Writable);
                    // Each scan has a data chunk followed by a traffic-log chunk; WriteScan
                    // returns the bytes the matching Scan record must hold.
                    scans.Add(WriteScan(raw.GetMs(), ReplyStatus.Success, Chunk(InstrumentDataPacket.Data, spectrum), Chunk(InstrumentDataPacket.TrafficLog, 1, 2, 3)));
                }
                var analog = new AnalogTracesParser();
                analog.Scan("Time=0.75;AD1=1.5;AD2=2.5");
                // Both channels, 1.5 and 2.5, are written at time 0.75, but the Anlg record holds
                // only time 0.75, the count 1 and the value 1.5, and the check on its length shows
                // nothing follows.
                raw.GetAnalogMS().Write(analog.Time.Value, new double?[] { analog.Intensities[0], analog.Intensities[1] });
                Assert.Null(raw.Close());
            }

            Assert.Equal(Path.Combine(m_directory, "run.raw"), fileName);
            var records = RawFile.ReadRecords(fileName).ToList();
            Assert.Equal(new[] { "File", "Head", "Scan", "Scan", "Anlg", "End " }, records.Select(r => r.Key));
            BinaryReader file = Body(records[0]);
            var pairs = ReadPairs(file);
            Assert.Equal("S1", pairs["SampleName"]);
            Assert.Equal("C1", pairs["Comment"]);
            Assert.Equal("Registry7", pairs["RegistryName"]);
            // After its pairs, the File record holds the method file's contents as an int64 length
            // followed by the bytes.
            Assert.Equal("method", Encoding.ASCII.GetString(file.ReadBytes((int)file.ReadInt64())));
            BinaryReader head = Body(records[1]);
            pairs = ReadPairs(head);
            Assert.Equal("run", pairs["RawFileName"]);
            Assert.Equal("Exactive 7", pairs["InstrumentName"]);
            Assert.Equal(new[] { "tune", "trailer", null }, new[] { ReadString(head), ReadString(head), ReadString(head) });
            Assert.Equal(scans[0], records[2].Value);
            Assert.Equal(scans[1], records[3].Value);
            BinaryReader analogRecord = Body(records[4]);
            Assert.Equal(new[] { 0.75, 1, 1.5 }, new[] { analogRecord.ReadDouble(), analogRecord.ReadInt32(), analogRecord.ReadDouble() });
            Assert.Equal(records[4].Value.Length, analogRecord.BaseStream.Position);
            BinaryReader end = Body(records[5]);
            Assert.Equal(new[] { 2, 0, 1 }, new[] { end.ReadInt32(), end.ReadInt32(), end.ReadInt32() });
        }

        [Fact]
        public void SecondAcquisitionOfTheSameNameGetsNewFile()
        {
            string name = Path.Combine(m_directory, "run");
            // Before any file exists the true name is the given name plus ".raw"; once the file
            // exists it is null.
            Assert.Equal(name + ".raw", RawFile.TrueFileNameOf(name));
            var names = new List<string>();
            for (int i = 0; i < 3; i++)
            {
                using (var raw = new RawFile(name, false, new ScanInfoParser(), 0))
                {
                    names.Add(raw.FileName);
                    raw.Save(true);
                    Assert.Null(raw.Close());
                }
                Assert.Null(RawFile.TrueFileNameOf(name));
            }

            Assert.Equal(name + ".raw", names[0]);
            Assert.Equal(3, names.Distinct().Count());
            // Later files of the same name get a date-time suffix of 8 and 6 digits, and another
            // "_2" when two are created within the same second.
            Assert.All(names.Skip(1), n => Assert.Matches(@"run_\d{8}-\d{6}(_2)?\.raw$", n));
            // A file without scans holds only the File and End records.
            Assert.All(names, n => Assert.Equal(new[] { "File", "End " }, RawFile.ReadRecords(n).Select(r => r.Key)));
        }

        [Fact]
        public void ScanWithMalformedSpectrumIsRejectedAndReported()
        {
            using (var raw = new RawFile(Path.Combine(m_directory, "bad"), false, new ScanInfoParser(), 0))
            {
                raw.GetMs().Initialize(new RawFileHeaderParser(), null, null, null);
                // A 3-byte data chunk is too short for a spectrum, so the write fails with an
                // error, Close reports the rejected scan, and no Scan record is stored.
                WriteScan(raw.GetMs(), ReplyStatus.Fail, Chunk(InstrumentDataPacket.Data, 1, 2, 3));

                Assert.Equal("1 scans rejected", raw.Close());
                Assert.DoesNotContain("Scan", RawFile.ReadRecords(raw.FileName).Select(r => r.Key));
            }
        }

        [Fact]
        public void HeaderParsedAfterAnotherKeepsNoneOfItsValues()
        {
            var header = new RawFileHeaderParser();
            // A second Scan replaces every earlier value rather than merging; keys are matched
            // without regard to case or surrounding spaces, so " rawfilename = b " sets
            // RawFileName.
            header.Scan("RawFileName=a\nSampleName=s\nComment=c\nMethodFileName=m\nStartRunInitiated=1\nInstrumentName=I");
            header.Scan(" rawfilename = b ");
            Assert.Equal("b", header.RawFileName);
            Assert.Single(header.Values);
            Assert.All(new[] { header.SampleName, header.Comment, header.MethodFileName, header.StartRunInitiated, header.InstrumentName }, Assert.Null);
            header.Scan(null);
            Assert.Null(header.RawFileName);

            var analog = new AnalogTracesParser();
            analog.Scan("Time=1;AD1=2;AD2=3");
            // The analog parser resets in the same way: only AD2 is set, to 4, and Time and AD1
            // become null.
            analog.Scan("ad2=4");
            Assert.Null(analog.Time);
            Assert.Equal(new double?[] { null, 4 }, analog.Intensities);
        }

        [Fact]
        public void ChromatogramHasTimeAndTotalIntensityPerSpectrumEvenOfAnUnclosedFile()
        {
            string fileName;
            using (var raw = new RawFile(Path.Combine(m_directory, "run"), false, new ScanInfoParser(), 0))
            {
                fileName = raw.FileName;
                raw.Save(true);
                raw.GetMs().Initialize(new RawFileHeaderParser(), null, null, null);
                WriteScan(raw.GetMs(), ReplyStatus.Success, Chunk(InstrumentDataPacket.Data, Spectrum(0.5, 10, 5)));
                WriteScan(raw.GetMs(), ReplyStatus.Success, Chunk(InstrumentDataPacket.TrafficLog, 1));
                // A scan with only a traffic log adds no line, and a data chunk that comes after a
                // traffic log is still found, so the chromatogram has one line per spectrum.
                WriteScan(raw.GetMs(), ReplyStatus.Success, Chunk(InstrumentDataPacket.TrafficLog, 1), Chunk(InstrumentDataPacket.Data, Spectrum(1.25, 7)));
            }

            // The raw file is read without Close having been called.
            RawFile.WriteChromatogram(fileName, fileName + ".chromatogram");
            // Each line is the spectrum time, a tab and the sum of its intensities: 10 + 5 = 15.
            Assert.Equal(new[] { "0.5\t15", "1.25\t7" }, File.ReadAllLines(fileName + ".chromatogram"));
            // The chromatogram text is not a raw file, so reading it as one throws
            // InvalidDataException.
            Assert.Throws<InvalidDataException>(() => RawFile.WriteChromatogram(fileName + ".chromatogram", fileName + ".x"));
        }

        /// <summary>
        /// Put a scan into shared memory as the data interpreter gets it, write it, release the memory at
        /// once; the scan's bytes after the packet header, the body its record should have.
        /// </summary>
        private static byte[] WriteScan(VirtualMs ms, ReplyStatus expected, params byte[][] chunks)
        {
            // The layout is the int32 chunk count followed by each chunk as built by Chunk: an
            // int32 type, an int64 length and the data.
            var layout = new MemoryStream();
            var writer = new BinaryWriter(layout);
            writer.Write(chunks.Length);
            var descriptors = new ScanEventChunk[chunks.Length];
            for (int i = 0; i < chunks.Length; i++)
            {
                writer.Write(chunks[i]);
                descriptors[i].IntType = BitConverter.ToInt32(chunks[i], 0);
                descriptors[i].LongSize = chunks[i].Length - 12;
                // The scan is copied 20 bytes into the memory, so a chunk's data starts 20 bytes
                // in plus the layout written so far minus its data length. One 3-byte chunk gives
                // a layout of 4 + 15 = 19 bytes and an offset of 20 + 19 - 3 = 36.
                descriptors[i].DataOffset = (IntPtr)(20 + layout.Length - descriptors[i].LongSize);
            }
            byte[] scan = layout.ToArray();
            // The first 20 bytes of the shared memory are left free for the packet header.
            var memory = new MemoryMappedFile(20 + scan.Length);
            Marshal.Copy(scan, 0, memory.Address + 20, scan.Length);
            string error;
            Assert.Equal(expected, ms.Write(new ScanInfo(memory, descriptors), out error));
            Assert.Equal(expected == ReplyStatus.Success, error == null);
            // The memory's user count is decremented as soon as the write returns, so the writer
            // cannot rely on the memory after Write.
            memory.DecrementUsers();
            return scan;
        }

        private static byte[] Chunk(InstrumentDataPacket type, params byte[] data)
        {
            return BitConverter.GetBytes((int)type).Concat(BitConverter.GetBytes((long)data.Length)).Concat(data).ToArray();
        }

        /// <summary>A spectrum chunk's bytes: time, point count, (m/z, intensity) per point.</summary>
        private static byte[] Spectrum(double time, params double[] intensities)
        {
            var bytes = new MemoryStream();
            var writer = new BinaryWriter(bytes);
            writer.Write(time);
            writer.Write(intensities.Length);
            foreach (double intensity in intensities)
            {
                // Every point has m/z 100.0; only the intensities vary between spectra.
                writer.Write(100.0);
                writer.Write(intensity);
            }
            return bytes.ToArray();
        }

        private static BinaryReader Body(KeyValuePair<string, byte[]> record)
        {
            return new BinaryReader(new MemoryStream(record.Value));
        }

        private static string ReadString(BinaryReader reader)
        {
            int length = reader.ReadInt32();
            return length < 0 ? null : Encoding.UTF8.GetString(reader.ReadBytes(length));
        }

        private static Dictionary<string, string> ReadPairs(BinaryReader reader)
        {
            var pairs = new Dictionary<string, string>();
            for (int count = reader.ReadInt32(); count > 0; count--)
            {
                pairs.Add(ReadString(reader), ReadString(reader));
            }
            return pairs;
        }

        private readonly string m_directory;
    }
}
