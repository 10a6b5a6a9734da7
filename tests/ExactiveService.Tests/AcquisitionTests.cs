/*
 * Drives a TestInstrument over its data port: each test first sends an Init packet and then start,
 * data, analog and end packets, and most of these go through Answer, which requires a successful
 * reply carrying the same request id. Each step is checked twice, once by the calls the watching
 * Tune client receives and once by the records RawFile.ReadRecords reads back from the raw file.
 * Two tests send broken or overlapping starts and check that the connection keeps answering. The
 * last test uses DataContent and a MemoryMappedFile directly, with no connection.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Brimerel.Prometheus.Data;
using Brimerel.Prometheus.Data.SharedMemory;
using Brimerel.Prometheus.Manager.Remoting;
using Brimerel.Prometheus.Service.Cmd.Net.InstrumentData;
using Brimerel.Prometheus.Service.Core.InstrumentData;
using Xunit;

namespace ExactiveService.Tests
{
    /// <summary>
    /// The data port: an acquisition goes into a raw file of the instrument directory and to the clients.
    /// </summary>
    [Collection("Remoting")]
    public class AcquisitionTests
    {
        /// <summary>
        /// Packet type codes passed to TestInstrument.Packet. Name and Filt are int because they go
        /// into the i32 type field that Element writes inside a start packet.
        /// </summary>
        private const uint Star = 0x72617453;
        private const uint Data = 0x61746144;
        private const uint Anlg = 0x676c6e41;
        private const uint End = 0x20646e45;
        private const int Name = 0x656d614e;
        private const int Filt = 0x746c6946;

        [Fact]
        public void AcquisitionIsWrittenToRawFileAndShownToClients()
        {
            // AdMask=2 matters later: the analog packet sends AD1 and AD2, but the stored record
            // keeps only AD2.
            using (TestInstrument instrument = new TestInstrument("InstrumentType=1;AdMask=2"))
            {
                NetworkStream data = instrument.Connect(TestInstrument.Data);
                // Init is sent without reading a reply, so the first Answer must come after it.
                TestInstrument.Send(data, TestInstrument.Packet(RequestTests.Init, 1, BitConverter.GetBytes(7u), TestInstrument.Name("Exactive")));
                // A start packet with two elements. RawFileName=run in the init string becomes
                // run.raw in the instrument directory, and Filt carries the tune data.
                Answer(data, TestInstrument.Packet(Star, 2, BitConverter.GetBytes(2),
                    Element(Name, Encoding.UTF8.GetBytes("RawFileName=run\nSampleName=S1")),
                    Element(Filt, Encoding.UTF8.GetBytes("tune"))), 2);
                string rawFile = Path.Combine(instrument.Directory, "run.raw");
                Assert.Equal("StartAcquisition " + rawFile, instrument.Tune.Next("StartAcquisition"));

                // 28 bytes of payload: a double, an int, then two doubles (8+4+8+8).
                byte[] spectrum = BitConverter.GetBytes(0.5).Concat(BitConverter.GetBytes(1))
                    .Concat(BitConverter.GetBytes(100.0)).Concat(BitConverter.GetBytes(15.0)).ToArray();
                Answer(data, TestInstrument.Packet(Data, 3, BitConverter.GetBytes(1), Element((int)InstrumentDataPacket.Data, spectrum)), 3);
                Assert.Equal("ScanDone 1", instrument.Tune.Next("ScanDone"));
                Answer(data, TestInstrument.Packet(Anlg, 4, TestInstrument.Text("Time=0.75;AD1=1.5;AD2=2.5")), 4);
                Assert.Equal("AnalogTraces Time=0.75;AD1=1.5;AD2=2.5", instrument.Tune.Next("AnalogTraces"));
                Answer(data, TestInstrument.Packet(End, 5), 5);
                instrument.Tune.Next("EndAcquisition");

                // Records come back in write order. The end key is "End " with a trailing space
                // because each key is four characters.
                var records = RawFile.ReadRecords(rawFile).ToList();
                Assert.Equal(new[] { "File", "Head", "Scan", "Anlg", "End " }, records.Select(record => record.Key));
                // The scan record stores the data packet body exactly as sent: the element count
                // followed by the one element.
                Assert.Equal(BitConverter.GetBytes(1).Concat(Element((int)InstrumentDataPacket.Data, spectrum)), records[2].Value);
                // Worked case: Time=0.75, and AdMask=2 keeps channel 2 only, so the record is
                // 0.75, then 2, then 2.5, and AD1=1.5 is dropped.
                Assert.Equal(BitConverter.GetBytes(0.75).Concat(BitConverter.GetBytes(2)).Concat(BitConverter.GetBytes(2.5)), records[3].Value);
                StartAcquisitionInfoReply start = Assert.IsType<StartAcquisitionInfoReply>(
                    TestInstrument.Service.Service(new GetStartAcquisitionInfo(instrument.Settings.Id)));
                Assert.Equal(new[] { "RawFileName=run\nSampleName=S1", "tune", rawFile }, new[] { start.InitString, start.TuneData, start.TrueFileName });
            }
        }

        [Fact]
        public void StartWithElementOver2GbIsRefusedAndTheConnectionServesOn()
        {
            using (TestInstrument instrument = new TestInstrument())
            {
                NetworkStream data = instrument.Connect(TestInstrument.Data);
                TestInstrument.Send(data, TestInstrument.Packet(RequestTests.Init, 1, BitConverter.GetBytes(7u), TestInstrument.Name("Exactive")));
                // The element claims (1<<31)+4 = 2147483652 bytes, which is past the int range,
                // yet only 4 bytes follow. The packet goes through Send, so its reply is not
                // checked.
                TestInstrument.Send(data, TestInstrument.Packet(Star, 2, BitConverter.GetBytes(1), BitConverter.GetBytes(Name),
                    BitConverter.GetBytes((1L << 31) + 4), new byte[4]));
                // The real check: End with id 3 must still get a successful reply, so the stream
                // must still be read at packet boundaries.
                Answer(data, TestInstrument.Packet(End, 3), 3);
            }
        }

        [Fact]
        public void SecondStartWithoutEndClosesTheFirstRawFile()
        {
            using (TestInstrument instrument = new TestInstrument())
            {
                NetworkStream data = instrument.Connect(TestInstrument.Data);
                TestInstrument.Send(data, TestInstrument.Packet(RequestTests.Init, 1, BitConverter.GetBytes(7u), TestInstrument.Name("Exactive")));
                Answer(data, TestInstrument.Packet(Star, 2, BitConverter.GetBytes(1), Element(Name, Encoding.UTF8.GetBytes("RawFileName=first"))), 2);
                Answer(data, TestInstrument.Packet(Star, 3, BitConverter.GetBytes(1), Element(Name, Encoding.UTF8.GetBytes("RawFileName=second"))), 3);
                // Opening first.raw for writing throws if the service still holds it in a way that
                // denies this access, and that exception fails the test.
                new FileStream(Path.Combine(instrument.Directory, "first.raw"), FileMode.Open, FileAccess.Write).Dispose();
            }
        }

        [Fact]
        public void RevealedScanIsNotReleasedAgainWhenDisposed()
        {
            MemoryMappedFile shm = new MemoryMappedFile(64);
            DataContent content = new DataContent(null, 1, shm, new ScanEventChunk[0]);
            // The test takes its own user of the mapping, so the mapping stays alive only if
            // Dispose does not drop a second user after Revealed.
            shm.IncrementUsers();
            content.Revealed();
            content.Dispose();
            // OpenExisting throws if the named mapping no longer exists.
            System.IO.MemoryMappedFiles.MemoryMappedFile.OpenExisting(shm.Name).Dispose();
            shm.DecrementUsers();
        }

        /// <summary>
        /// Send a packet and check the service answers it with "Repl", status Success and the request id.
        /// </summary>
        private static void Answer(NetworkStream stream, byte[] packet, ulong requestId)
        {
            TestInstrument.Send(stream, packet);
            byte[] reply = TestInstrument.Receive(stream, RequestTests.Repl);
            // Reply layout: the u64 request id is at offset 20 and the u32 status is at 28, where
            // 0 means success.
            Assert.Equal(requestId, BitConverter.ToUInt64(reply, 20));
            Assert.Equal(0u, BitConverter.ToUInt32(reply, 28));
        }

        /// <summary>
        /// An element of a start or data packet: i32 type, i64 size, the bytes.
        /// </summary>
        private static byte[] Element(int type, byte[] bytes)
        {
            // The size is 8 bytes because LongLength is used. For example, "tune" gives 4+8+4 = 16
            // bytes.
            return BitConverter.GetBytes(type).Concat(BitConverter.GetBytes(bytes.LongLength)).Concat(bytes).ToArray();
        }
    }
}
