/*
 * Tests drive the running service through TestInstrument.Service: they send command objects, cast
 * each answer to BoolReply, StringReply or ExceptionReply, and watch the effects through the
 * instrument's Tune client, its TCP ports and a loopback UDP socket. The BOOTP test changes the
 * registry address range, which is static state shared by the whole process, so it restores the
 * saved value in a finally block. The other two tests reset and move an instrument, then add a
 * copy under a fixed index and delete it again in finally. The class belongs to the "Remoting"
 * collection, so xUnit does not run it at the same time as other classes in that collection.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Brimerel.Prometheus.Manager.Client;
using Brimerel.Prometheus.Manager.IP;
using Brimerel.Prometheus.Manager.Remoting;
using Brimerel.Prometheus.Manager.Remoting.Specific;
using Xunit;

namespace ExactiveService.Tests
{
    /// <summary>
    /// The core service commands of client programs, and the BOOTP server.
    /// </summary>
    [Collection("Remoting")]
    public class CoreCommandTests
    {
        [Fact]
        public void BootpAnswersConfiguredInstrumentInTheRangeClientsAreTold()
        {
            // No range to start from: adding the instrument has the BOOTP server take it, so 127.0.0.0/24 is a change.
            string saved = IpV4.RegistryAddressRangeString;
            IpV4.RegistryAddressRangeString = null;
            try
            {
                using (TestInstrument instrument = new TestInstrument())
                using (UdpClient client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 68)))
                {
                    Assert.IsType<ExceptionReply>(TestInstrument.Service.Service(new ChangeBootpAddressRange("127.0.0.300")));
                    Assert.Null(IpV4.RegistryAddressRangeString);
                    // A valid change is answered with an empty string and is also announced to
                    // clients; Tune.Next is given the prefix of the notice the test expects.
                    Assert.Equal("", ((StringReply)TestInstrument.Service.Service(new ChangeBootpAddressRange("127.0.0.0/24"))).Value);
                    Assert.Equal("BootpAddressRange 127.0.0.0/24", instrument.Tune.Next("BootpAddressRange 127"));

                    InstrumentSettings settings = new InstrumentSettings(instrument.Settings) { MacAddress = 0x0011223344AA, NetworkAddress = IPAddress.Parse("127.0.0.9") };
                    Assert.True(((BoolReply)TestInstrument.Service.Service(new ModifyInstrument(instrument.Settings.Id, settings))).Value);
                    // With a 10 second timeout, Receive throws instead of blocking forever when no
                    // reply comes.
                    client.Client.ReceiveTimeout = 10000;
                    // Transaction 1 comes from hardware address ...AB, which no instrument has, so
                    // only transaction 2 should be answered; that is why one Receive is enough and
                    // BootpState reports exactly 1 answered request.
                    client.Send(BootRequest(1, 0x0011223344AB), 300, new IPEndPoint(IPAddress.Loopback, 67));
                    client.Send(BootRequest(2, 0x0011223344AA), 300, new IPEndPoint(IPAddress.Loopback, 67));
                    IPEndPoint sender = null;
                    byte[] reply = client.Receive(ref sender);
                    // The bytes are op 2 (BOOTREPLY), hardware type 1, hardware length 6, hops 0,
                    // and then the first byte of the transaction id, which is 2, so this is the
                    // reply to the second request.
                    Assert.Equal(new byte[] { 2, 1, 6, 0, 2, 0, 0, 0 }, reply.Take(8));
                    Assert.Equal(new byte[] { 127, 0, 0, 9 }, reply.Skip(16).Take(4));
                    Assert.Contains("1 request(s) answered", ((StringReply)TestInstrument.Service.Service(new BootpState())).Value);
                }
            }
            finally
            {
                IpV4.RegistryAddressRangeString = saved;
            }
        }

        [Fact]
        public void ModifiedPortAndResetRestartTheInstrumentServer()
        {
            using (TestInstrument instrument = new TestInstrument())
            {
                // The control connection is opened before the reset so the test can see that the
                // reset closes it.
                NetworkStream control = instrument.ConnectControl();
                Assert.True(((BoolReply)TestInstrument.Service.Service(new ResetInstrument(instrument.Settings.Id))).Value);
                Assert.True(TestInstrument.Closed(control));
                // A reset first makes clients lose the instrument; Gain on the next line waits
                // until it is announced again under its directory.
                Assert.Equal("InstrumentLoss " + instrument.Settings.Id, instrument.Tune.Next("InstrumentLoss"));
                instrument.Tune.Gain(instrument.Directory);
                Assert.True(DispatchTests.Eventually(() => DispatchTests.Listens(instrument.Settings.BasePort + TestInstrument.Control)), "reset listens");

                // BasePort 0 lets the service choose new ports; the next lines check that the
                // announced base port differs from the old one, that the new control port listens
                // and that the old one closes.
                InstrumentSettings settings = new InstrumentSettings(instrument.Settings) { BasePort = 0 };
                Assert.True(((BoolReply)TestInstrument.Service.Service(new ModifyInstrument(instrument.Settings.Id, settings))).Value);
                IdInstrumentSettings moved = instrument.Tune.Gain(instrument.Directory);
                Assert.NotEqual(instrument.Settings.BasePort, moved.BasePort);
                Assert.True(DispatchTests.Eventually(() => DispatchTests.Listens(moved.BasePort + TestInstrument.Control)), "moved listens " + moved.BasePort);
                Assert.True(DispatchTests.Eventually(() => !DispatchTests.Listens(instrument.Settings.BasePort + TestInstrument.Control)), "old closed");
            }
        }

        [Fact]
        public void MissingInstrumentIsAddedUnderItsIndexOnce()
        {
            using (TestInstrument instrument = new TestInstrument())
            {
                InstrumentSettings settings = new InstrumentSettings(instrument.Settings);
                // The instrument's own ServerId is already in use, so the service answers "Exists"
                // and adds nothing.
                Assert.Equal("Exists", ((StringReply)TestInstrument.Service.Service(new AddMissingInstrument(instrument.Settings.ServerId, settings))).Value);

                // BasePort 0 makes the service choose the ports for the copy, in the same way it
                // does for the moved instrument in the test above.
                settings.BasePort = 0;
                // This is the index the copy must be added under; the finally block deletes it
                // again whether or not the assertions pass.
                const int index = 0x7E21;
                try
                {
                    Assert.Equal("OK", ((StringReply)TestInstrument.Service.Service(new AddMissingInstrument(index, settings))).Value);
                    // Clients are told about the added instrument, and its ServerId is the index
                    // that was requested.
                    Assert.Equal(index, instrument.Tune.Gain(instrument.Directory).ServerId);
                }
                finally
                {
                    TestInstrument.Service.Service(new DeleteInstrument(index));
                }
            }
        }

        /// <summary>
        /// A BOOTREQUEST from a client that has the address 127.0.0.1 and the given hardware address.
        /// </summary>
        private static byte[] BootRequest(byte transaction, long mac)
        {
            // A BOOTP message is 300 bytes long. Byte 0 is op 1 (BOOTREQUEST), byte 1 is hardware
            // type 1, byte 2 is hardware address length 6, byte 4 is the first byte of the
            // transaction id, bytes 12 to 15 hold the client address, and the hardware address
            // starts at byte 28.
            byte[] request = new byte[300];
            request[0] = 1;
            request[1] = 1;
            request[2] = 6;
            request[4] = transaction;
            IPAddress.Loopback.GetAddressBytes().CopyTo(request, 12);
            // On the usual little-endian platforms BitConverter puts the low byte first, so taking
            // six bytes and reversing them gives network order: 0x0011223344AA becomes 00 11 22 33
            // 44 AA.
            BitConverter.GetBytes(mac).Take(6).Reverse().ToArray().CopyTo(request, 28);
            return request;
        }
    }
}
