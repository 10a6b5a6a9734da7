/*
 * Each test gets its own IoNode, whose registry id comes from a static counter raised with
 * Interlocked so that instances differ, and its own reply queue, whose callback sets m_replied.
 * Create enqueues a CreateConnection on the node and waits in Next for the EstablishedConnection
 * reply. Next drains the reply queue until a command of the wanted type turns up or five seconds
 * pass. Data that arrives on a connection is handed to Interpreter, which records each raw read
 * and each packet it has glued together in blocking collections the tests take from. Dispose stops
 * the node after each test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Brimerel.Prometheus.Cmd;
using Brimerel.Prometheus.Cmd.Net.Base;
using Brimerel.Prometheus.IO;
using Brimerel.Prometheus.Service.IO;
using Xunit;

namespace ExactiveService.Tests
{
    /// <summary>
    /// The network layer as the servers use it: a CreateConnection to an IoNode, the replies in a queue.
    /// </summary>
    public class IoNodeTests : IDisposable
    {
        public IoNodeTests()
        {
            // The callback sets the event, so Next wakes as soon as a reply is queued instead of
            // waiting out its 100 ms poll.
            m_replies = new CommandQueue(() => m_replied.Set());
            m_ioNode = new IoNode(new CommandQueue(null), Interlocked.Increment(ref s_registryId), "Test", "Test");
        }

        public void Dispose()
        {
            m_ioNode.Stop();
        }

        /// <summary>
        /// A payload of 0 bytes gives a packet that is only the 20-byte header.
        /// </summary>
        [Theory, InlineData(8), InlineData(0)]
        public void TcpListenerAcceptsClientAndGluesItsPackets(int payload)
        {
            Connection listener = Create(false);
            Assert.True(listener.IsServer);
            using (TcpClient client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, listener.MyEndpoint.Port);
                Connection accepted = Next<EstablishedConnection>().Connection;
                Assert.False(accepted.IsServer);

                byte[] packet = Packet(0x74696e49, payload);
                // The packet is sent as its first 7 bytes, a 100 ms pause and then the rest, so
                // the two parts most likely arrive in separate reads, and the interpreter has to
                // glue them back into the one packet compared below.
                client.GetStream().Write(packet, 0, 7);
                Thread.Sleep(100);
                client.GetStream().Write(packet, 7, packet.Length - 7);
                Assert.True(m_interpreter.Received.TryTake(out byte[] glued, Timeout));
                Assert.Equal(packet, glued);
            }
        }

        [Fact]
        public void MoreSocketOperationsThanWaitAnyTakesAreServed()
        {
            Connection listener = Create(false);
            List<TcpClient> clients = new List<TcpClient>();
            try
            {
                // 70 connections are more than the 64 handles WaitHandle.WaitAny accepts, so the
                // node has to serve more socket operations than one wait can cover; packets from
                // the first and the last client must both arrive.
                for (int i = 0; i < 70; i++)
                {
                    clients.Add(new TcpClient());
                    clients[i].Connect(IPAddress.Loopback, listener.MyEndpoint.Port);
                    Next<EstablishedConnection>();
                }
                byte[] packet = Packet(0x74696e49, 8);
                clients[0].GetStream().Write(packet, 0, packet.Length);
                clients[69].GetStream().Write(packet, 0, packet.Length);
                Assert.True(m_interpreter.Received.TryTake(out byte[] first, Timeout));
                Assert.True(m_interpreter.Received.TryTake(out byte[] last, Timeout));
            }
            finally
            {
                clients.ForEach(client => client.Close());
            }
        }

        [Fact]
        public void UnknownHostFailsItsRequestAndTheNextIsServed()
        {
            // Names under .invalid are reserved and never resolve, so the connection fails, and
            // its error names the host; the next Create checks that the node still serves requests
            // after the failure.
            m_ioNode.Enqueue(new CreateConnection(m_ioNode, "no-such-host.invalid", 0, "", 0, false, m_interpreter, m_replies, "test"));
            Assert.Contains("no-such-host.invalid", Next<EstablishedConnection>().ErrorDescription);
            Assert.True(Create(false).IsServer);
        }

        [Fact]
        public void ImpossibleSizeDestroysConnectionWithReason()
        {
            Connection listener = Create(false);
            using (TcpClient client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, listener.MyEndpoint.Port);
                Connection accepted = Next<EstablishedConnection>().Connection;
                byte[] packet = Packet(0x74696e49, 8);
                // The size field at offset 4 is overwritten with 2^40, and the accepted connection
                // is then lost with a reason containing "Port scanner".
                BitConverter.GetBytes(1L << 40).CopyTo(packet, 4);
                client.GetStream().Write(packet, 0, packet.Length);
                LostConnection lost = Next<LostConnection>();
                Assert.Same(accepted, lost.Connection);
                Assert.Contains("Port scanner", lost.ErrorDescription);
            }
        }

        [Fact]
        public void UdpListenerReceivesDatagramWithSender()
        {
            Connection listener = Create(true);
            using (UdpClient client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                client.Send(new byte[] { 1, 2, 3 }, 3, new IPEndPoint(IPAddress.Loopback, listener.MyEndpoint.Port));
                Assert.True(m_interpreter.Reads.TryTake(out ReadNetworkData read, Timeout));
                Assert.Equal(new byte[] { 1, 2, 3 }, read.Data);
                // The sender of a datagram is reported as the read's Partner, with the port the
                // client socket was bound to.
                Assert.Equal(((IPEndPoint)client.Client.LocalEndPoint).Port, read.Partner.Port);
            }
        }

        /// <summary>
        /// A packet {code | size | id | payload} as the instrument protocols send it.
        /// </summary>
        internal static byte[] Packet(uint code, int payload)
        {
            // The header is the code at offset 0 (4 bytes), the size at offset 4 (8 bytes) and the
            // id at offset 12 (8 bytes). The size counts everything after the size field, so a
            // payload of 8 gives a 28-byte packet with size 16.
            byte[] packet = new byte[20 + payload];
            BitConverter.GetBytes(code).CopyTo(packet, 0);
            BitConverter.GetBytes((long)packet.Length - 12).CopyTo(packet, 4);
            BitConverter.GetBytes(7UL).CopyTo(packet, 12);
            for (int i = 20; i < packet.Length; i++)
            {
                // Each payload byte holds its own index, so bytes lost or reordered while gluing
                // make the comparison fail.
                packet[i] = (byte)i;
            }
            return packet;
        }

        private Connection Create(bool udp)
        {
            m_ioNode.Enqueue(new CreateConnection(m_ioNode, "*", 0, "", 0, udp, m_interpreter, m_replies, "test"));
            EstablishedConnection established = Next<EstablishedConnection>();
            Assert.Null(established.ErrorDescription);
            return established.Connection;
        }

        /// <summary>
        /// Commands of other types are dequeued and dropped while searching, so a test has to ask
        /// for replies in the order they arrive; after five seconds a TimeoutException is thrown
        /// with the name of the wanted type.
        /// </summary>
        private T Next<T>() where T : Command
        {
            DateTime end = DateTime.Now + Timeout;
            while (DateTime.Now < end)
            {
                foreach (Command command in m_replies.DequeueAll())
                {
                    m_seen.Enqueue(command);
                }
                while (m_seen.Count > 0)
                {
                    if (m_seen.Dequeue() is T found)
                    {
                        return found;
                    }
                }
                m_replied.WaitOne(100);
            }
            throw new TimeoutException(typeof(T).Name);
        }

        /// <summary>
        /// Glues the received data into packets the way the instrument interpreters do.
        /// </summary>
        private class Interpreter : ICommandInterpreter
        {
            public Interpreter()
            {
                // The gluer's callback cuts each packet out of packet.Data starting at
                // packet.Used, taking the size field read at Used+4 plus 12 bytes: a size of 16
                // gives the whole 28-byte packet.
                m_gluer = new TcpPacketGluer(packet => Received.Add(packet.Data.Skip((int)packet.Used)
                    .Take((int)BitConverter.ToInt64(packet.Data, (int)packet.Used + 4) + 12).ToArray()), 20, 0, 4, 20, 1024, 0);
            }

            public void NetToCmd(ReadNetworkData readNetworkData)
            {
                Reads.Add(readNetworkData);
                m_gluer.CommandReassemble(readNetworkData);
            }

            /// <summary>
            /// Send acknowledgements are ignored, because these tests only send through the
            /// TcpClient and UdpClient sockets.
            /// </summary>
            public void NetAcknowledgement(SendNetworkData sendNetworkData, string errorDescription)
            {
            }

            public readonly System.Collections.Concurrent.BlockingCollection<byte[]> Received = new System.Collections.Concurrent.BlockingCollection<byte[]>();
            public readonly System.Collections.Concurrent.BlockingCollection<ReadNetworkData> Reads = new System.Collections.Concurrent.BlockingCollection<ReadNetworkData>();
            private readonly TcpPacketGluer m_gluer;
        }

        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);
        private static int s_registryId = 9000;
        private readonly IoNode m_ioNode;
        private readonly CommandQueue m_replies;
        private readonly AutoResetEvent m_replied = new AutoResetEvent(false);
        private readonly Queue<Command> m_seen = new Queue<Command>();
        private readonly Interpreter m_interpreter = new Interpreter();
    }
}
