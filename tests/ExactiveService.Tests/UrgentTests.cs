/*
 * Drives a TestInstrument's urgent UDP port with hand-built datagrams and checks the service's
 * reactions through the client callbacks, the log files and the open control connection. Every
 * well-formed datagram starts with a code, a version word and the instrument's 16-byte wire name;
 * ten zero bytes are reported as garbage.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using Xunit;

namespace ExactiveService.Tests
{
    /// <summary>
    /// The urgent port: log messages and boot notices of the instrument.
    /// </summary>
    [Collection("Remoting")]
    public class UrgentTests
    {
        [Fact]
        public void MessageIsLoggedAndGarbageReported()
        {
            using (TestInstrument instrument = new TestInstrument())
            {
                // After the name come a four-byte 1, four zero bytes and the UTF-8 message text.
                instrument.SendUrgent(Urgent(instrument, 0x6773654d, BitConverter.GetBytes(1), new byte[4], System.Text.Encoding.UTF8.GetBytes("pump is warm")));
                Assert.Equal("pump is warm", instrument.Tune.Next("pump"));
                // Writing to the log can lag behind the callback, so the log text is polled.
                Assert.True(DispatchTests.Eventually(() => instrument.LogText().Contains("pump is warm")));
                instrument.SendUrgent(new byte[10]);
                Assert.Equal("10 byte garbage gotten", instrument.Tune.Next("10 byte"));
            }
        }

        [Fact]
        public void BootEndsTheInstrumentConnections()
        {
            using (TestInstrument instrument = new TestInstrument())
            {
                NetworkStream control = instrument.ConnectControl();
                // This code with no parts makes the service close the instrument's TCP
                // connections, so Closed sees the control stream end before the ten-second read
                // timeout.
                instrument.SendUrgent(Urgent(instrument, 0x746f6f42));
                Assert.True(TestInstrument.Closed(control));
            }
        }

        /// <summary>
        /// An urgent datagram: code, version 1.0, the instrument name, then the parts.
        /// </summary>
        private static byte[] Urgent(TestInstrument instrument, uint code, params byte[][] parts)
        {
            // Unlike Packet, no size or id field is written, because the datagram itself bounds
            // the message.
            return BitConverter.GetBytes(code).Concat(BitConverter.GetBytes(0x10000u)).Concat(TestInstrument.Name(instrument.WireName))
                .Concat(parts.SelectMany(part => part)).ToArray();
        }
    }
}
