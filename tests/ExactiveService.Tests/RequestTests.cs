/*
 * Tests the service's request port by speaking its binary packet protocol over a TCP stream from
 * TestInstrument. Each test first sends Init. After that, each request is paired with the reply
 * code it expects, and the reply must carry the request's id. Writ and Read move a file into and
 * out of the instrument directory, Conv turns a raw file built here into a chromatogram file, and
 * Info asks for a named value. Replies are read at fixed offsets: the id at byte 20 and the status
 * or first field at byte 28.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Brimerel.Prometheus.Cmd.Net;
using Xunit;

namespace ExactiveService.Tests
{
    /// <summary>
    /// The request port: files of the instrument directory, named values and the chromatogram of a raw file.
    /// </summary>
    [Collection("Remoting")]
    public class RequestTests
    {
        /// <summary>
        /// Packet codes as the headers of the request port carry them. Init and Repl are internal
        /// so that other test classes can use them.
        /// </summary>
        internal const uint Init = 0x74696e49;
        internal const uint Repl = 0x6c706552;
        private const uint Writ = 0x74697257;
        private const uint Read = 0x64616552;
        private const uint Data = 0x61746144;
        private const uint Info = 0x6f666e49;
        private const uint Note = 0x65746f4e;
        private const uint Conv = 0x766e6f43;
        /// <summary>
        /// A Repl's status is compared as this uint form of the enum.
        /// </summary>
        private const uint Ok = (uint)ReplyStatus.Success;

        [Fact]
        public void InstrumentWritesReadsAsksAndConverts()
        {
            using (TestInstrument instrument = new TestInstrument())
            {
                NetworkStream request = Connect(instrument);
                // One scan at time 0.5 with intensities 10 and 5. The chromatogram line expected
                // below is 0.5 and their sum, 15.
                byte[] raw = RawFileWithSpectrum(0.5, 10, 5);
                // The timestamp 1500000000 written here must come back in Read's answer.
                Assert.Equal(Ok, Status(Exchange(request, Write(2, 1500000000u, "run.raw", raw), Repl, 2)));

                byte[] data = Exchange(request, TestInstrument.Packet(Read, 3, TestInstrument.Text("run.raw")), Data, 3);
                // A Data answer holds the timestamp at byte 28 and the file content from byte 40
                // on.
                Assert.Equal(1500000000u, BitConverter.ToUInt32(data, 28));
                Assert.Equal(raw, data.Skip(40).ToArray());

                // Conv writes run.raw.chromatogram next to the raw file; with one scan, the file
                // has a single tab-separated line.
                Assert.Equal(Ok, Status(Exchange(request, TestInstrument.Packet(Conv, 4, TestInstrument.Text("run.raw")), Repl, 4)));
                Assert.Equal(new[] { "0.5\t15" }, File.ReadAllLines(Path.Combine(instrument.Directory, "run.raw.chromatogram")));

                byte[] note = Exchange(request, TestInstrument.Packet(Info, 5, TestInstrument.Text("InstrumentDirectory")), Note, 5);
                // A Note holds the text's byte length at byte 28 and its UTF-8 bytes from byte 32.
                Assert.Equal(instrument.Directory, Encoding.UTF8.GetString(note, 32, BitConverter.ToInt32(note, 28)));
                // An unknown tag gets a Repl with ItemUnknown instead of a Note.
                Assert.Equal((uint)ReplyStatus.ItemUnknown, Status(Exchange(request, TestInstrument.Packet(Info, 6, TestInstrument.Text("NoSuchTag")), Repl, 6)));
            }
        }

        [Fact]
        public void PathOutsideInstrumentDirectoryIsRefused()
        {
            using (TestInstrument instrument = new TestInstrument())
            {
                NetworkStream request = Connect(instrument);
                // A name beside the instrument directory, which the write reaches through "..".
                string outside = Path.GetFileName(instrument.Directory) + "-outside";
                Assert.Equal((uint)ReplyStatus.Fail, Status(Exchange(request, Write(2, 0u, "../" + outside, new byte[] { 1 }), Repl, 2)));
                Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(instrument.Directory), outside)));
                // An absolute path is refused too, and the answer is a Repl, not a Data.
                Assert.Equal((uint)ReplyStatus.Fail, Status(Exchange(request, TestInstrument.Packet(Read, 3, TestInstrument.Text("/etc/hostname")), Repl, 3)));
            }
        }

        [Fact]
        public void WriteWhosePathLengthOverflowsIsRefusedAndTheConnectionServesOn()
        {
            using (TestInstrument instrument = new TestInstrument())
            {
                NetworkStream request = Connect(instrument);
                // The path length field says int.MaxValue - 10, but only 12 bytes follow. The Info
                // that follows on the same stream must still get its answer.
                TestInstrument.Send(request, TestInstrument.Packet(Writ, 2, BitConverter.GetBytes(0u), BitConverter.GetBytes(0u),
                    BitConverter.GetBytes(int.MaxValue - 10), new byte[12]));
                Assert.Equal((uint)ReplyStatus.ItemUnknown, Status(Exchange(request, TestInstrument.Packet(Info, 3, TestInstrument.Text("NoSuchTag")), Repl, 3)));
            }
        }

        /// <summary>
        /// Connect to the request port and say IrcInit.
        /// </summary>
        private static NetworkStream Connect(TestInstrument instrument)
        {
            NetworkStream request = instrument.Connect(TestInstrument.Request);
            // Init uses id 1, so each test numbers its own requests from 2.
            Assert.Equal(Ok, Status(Exchange(request, TestInstrument.Packet(Init, 1, BitConverter.GetBytes(7u), TestInstrument.Name("Exactive")), Repl, 1)));
            return request;
        }

        /// <summary>
        /// Send a request and return the answer of the given code, checking it carries the request id.
        /// </summary>
        private static byte[] Exchange(NetworkStream stream, byte[] packet, uint code, ulong requestId)
        {
            TestInstrument.Send(stream, packet);
            byte[] answer = TestInstrument.Receive(stream, code);
            // Bytes 20 to 27 of every answer hold the id of the request it answers.
            Assert.Equal(requestId, BitConverter.ToUInt64(answer, 20));
            return answer;
        }

        private static uint Status(byte[] reply)
        {
            return BitConverter.ToUInt32(reply, 28);
        }

        /// <summary>
        /// An IrcWrite packet: flags (none), timestamp, path, then the content with its i64 length.
        /// </summary>
        private static byte[] Write(ulong id, uint timestamp, string path, byte[] content)
        {
            // Fields in order: flags 0, the timestamp, the path, the content length as an 8-byte
            // long, then the content.
            return TestInstrument.Packet(Writ, id, BitConverter.GetBytes(0u), BitConverter.GetBytes(timestamp),
                TestInstrument.Text(path), BitConverter.GetBytes(content.LongLength), content);
        }

        /// <summary>
        /// A raw file of the service's format with one scan whose spectrum chunk has the time and intensities.
        /// </summary>
        private static byte[] RawFileWithSpectrum(double time, params double[] intensities)
        {
            // Spectrum chunk: the time as a double, the point count as an int, then one pair of
            // doubles per point. The first double of each pair is always 100.0 and the second is
            // the intensity. Example: time 0.5 with 10 and 5 gives 8 + 4 + 2 × 16 = 44 bytes.
            byte[] spectrum = BitConverter.GetBytes(time).Concat(BitConverter.GetBytes(intensities.Length))
                .Concat(intensities.SelectMany(intensity => BitConverter.GetBytes(100.0).Concat(BitConverter.GetBytes(intensity)))).ToArray();
            // Scan: an int 1, the Data code as an int, the spectrum's length as a long, then the
            // spectrum.
            byte[] scan = BitConverter.GetBytes(1).Concat(BitConverter.GetBytes((int)Data)).Concat(BitConverter.GetBytes(spectrum.LongLength)).Concat(spectrum).ToArray();
            // File: the ExRF header, an int 1, the Scan tag, the scan's length as a long, then the
            // scan.
            return Encoding.ASCII.GetBytes("ExRF").Concat(BitConverter.GetBytes(1)).Concat(Encoding.ASCII.GetBytes("Scan"))
                .Concat(BitConverter.GetBytes(scan.LongLength)).Concat(scan).ToArray();
        }
    }
}
