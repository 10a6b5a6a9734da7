using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Brimerel.Prometheus;
using Brimerel.Prometheus.Manager.Client;
using Brimerel.Prometheus.Manager.Remoting;
using Brimerel.Prometheus.Manager.Remoting.Specific;
using Xunit;

namespace ExactiveService.Tests
{
    /// <summary>
    /// An instrument configured with the AddInstrument core command while a client program is connected, at the
    /// loopback address the test connects from (an instrument whose address is not yet known has its first
    /// connections dropped as a clash when another of its connections is counted, see Server.InstrumentVerificationEvent);
    /// the test plays the instrument with packets on the instrument's ports and the client through its
    /// callbacks (<see cref="Tune"/>). Disposing deletes the instrument and says GoodBye.
    /// </summary>
    internal sealed class TestInstrument : IDisposable
    {
        public const int Urgent = 0;
        public const int Request = 1;
        public const int Control = 2;
        public const int Data = 3;

        public TestInstrument(string properties = "")
        {
            Tune = new RemotingTests.Tune();
            Assert.True(Service.Hello(Tune.Guid, new[] { RemotingTests.Client.Publish(Tune) }, CallerInfo.Current));
            // System.IO.Directory is named in full because the Directory field hides the type
            // here.
            Directory = System.IO.Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            InstrumentSettings settings = new InstrumentSettings { PublicName = "Test", LogPath = Directory, InstrumentPath = Directory, Properties = properties };
            Assert.True(((BoolReply)Service.Service(new AddInstrument(settings))).Value);
            Settings = Tune.Gain(Directory);
            try
            {
                string[] listeners = { "new Urgent client", "new IRS{0} server", "new ICS{0} server", "new IDS{0} server" };
                Tune.WaitFor(listeners.Select((listener, port) => string.Format(listener, Settings.ServerId) +
                    " connection[0.0.0.0:" + (Settings.BasePort + port)).ToArray());
            }
            catch
            {
                // A throwing constructor never reaches the Dispose of a using block, so the
                // instrument is deleted here.
                Dispose();
                throw;
            }
        }

        public static IService Service
        {
            get { return DispatchTests.Service; }
        }

        public readonly RemotingTests.Tune Tune;

        /// <summary>
        /// The settings the client received; Id is the client's merged id of the instrument.
        /// </summary>
        public readonly IdInstrumentSettings Settings;

        /// <summary>
        /// The name the instrument sends: its registry name, cut to the 16 characters of the wire.
        /// </summary>
        public string WireName
        {
            // A 21-character name keeps its first 16 characters.
            get { return Settings.Name.Length > 16 ? Settings.Name.Substring(0, 16) : Settings.Name; }
        }

        /// <summary>
        /// The instrument and log directory.
        /// </summary>
        public readonly string Directory;

        /// <summary>
        /// A second client program says Hello; the id it knows the instrument by.
        /// </summary>
        public int Hello(RemotingTests.Tune tune)
        {
            Assert.True(Service.Hello(tune.Guid, new[] { RemotingTests.Client.Publish(tune) }, CallerInfo.Current));
            return tune.Gain(Directory).Id;
        }

        /// <summary>
        /// Connect to one of the TCP ports of the instrument (Request, Control or Data).
        /// </summary>
        public NetworkStream Connect(int port)
        {
            TcpClient client = new TcpClient();
            client.Connect(IPAddress.Loopback, Settings.BasePort + port);
            // Kept so that Dispose closes it.
            m_clients.Add(client);
            NetworkStream stream = client.GetStream();
            // Reads time out after 10 s with an IOException, so a missing answer fails the test
            // instead of hanging it.
            stream.ReadTimeout = 10000;
            return stream;
        }

        /// <summary>
        /// Connect to the control port, say IccInit and wait until the clients know the instrument connected.
        /// </summary>
        public NetworkStream ConnectControl()
        {
            NetworkStream control = Connect(Control);
            // The control Init carries the wire name, and the clients then report a Connect under
            // that name.
            Send(control, Packet(0x74696e49, 1, BitConverter.GetBytes(0x10000u), Name(WireName)));
            Tune.Next("Connect " + WireName);
            return control;
        }

        /// <summary>
        /// Send a datagram to the urgent port.
        /// </summary>
        public void SendUrgent(byte[] datagram)
        {
            // Port 0 lets the system choose the sending port.
            using (UdpClient client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                client.Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, Settings.BasePort + Urgent));
            }
        }

        /// <summary>
        /// The text of the instrument's log files (without MONO_IOMAP they lie beside the log directory).
        /// </summary>
        public string LogText()
        {
            // Without MONO_IOMAP the backslash stays in the file name, so the log files lie in the
            // parent directory. Both places are searched.
            string[] files = System.IO.Directory.GetFiles(Path.GetDirectoryName(Directory), Path.GetFileName(Directory) + "\\*.log")
                .Concat(System.IO.Directory.GetFiles(Directory, "*.log")).ToArray();
            return string.Concat(files.Select(file =>
            {
                // ReadWrite sharing lets a log open while the service still writes it.
                using (StreamReader reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    return reader.ReadToEnd();
                }
            }));
        }

        public static void Send(NetworkStream stream, byte[] packet)
        {
            stream.Write(packet, 0, packet.Length);
        }

        /// <summary>
        /// The next packet {code | size | id | payload} the service sends.
        /// </summary>
        public static byte[] Receive(NetworkStream stream)
        {
            byte[] header = ReadExactly(stream, 12);
            // The size at offset 4 counts the id and payload, not the 12-byte header. A 12-byte
            // payload gives size 20 and 32 bytes in all.
            return header.Concat(ReadExactly(stream, (int)BitConverter.ToInt64(header, 4))).ToArray();
        }

        /// <summary>
        /// The next packet with the given code; packets with other codes before it are dropped.
        /// </summary>
        public static byte[] Receive(NetworkStream stream, uint code)
        {
            byte[] packet;
            do
            {
                // Waits until the read timeout if the code never comes.
                packet = Receive(stream);
            } while (BitConverter.ToUInt32(packet, 0) != code);
            return packet;
        }

        /// <summary>
        /// Whether the service closed the connection (within the read timeout).
        /// </summary>
        public static bool Closed(NetworkStream stream)
        {
            try
            {
                // Data read here is discarded. Read returns 0 only at end of stream, while a
                // timeout throws, meaning the connection is still open.
                while (stream.Read(new byte[4096], 0, 4096) > 0)
                {
                }
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        /// <summary>
        /// A packet as the instrument protocols send it: code, size of the rest, id and the parts.
        /// </summary>
        public static byte[] Packet(uint code, ulong id, params byte[][] parts)
        {
            byte[] payload = parts.SelectMany(part => part).ToArray();
            // Text("run.raw") is 4 + 7 = 11 bytes, giving size 19 and 31 bytes in all.
            return BitConverter.GetBytes(code).Concat(BitConverter.GetBytes((long)payload.Length + 8))
                .Concat(BitConverter.GetBytes(id)).Concat(payload).ToArray();
        }

        /// <summary>
        /// An instrument name, 16 bytes ISO-8859-15, cut or padded with NULs.
        /// </summary>
        public static byte[] Name(string name)
        {
            // NULs are appended before taking 16 bytes, so short names are padded and long ones
            // cut.
            return Encoding.GetEncoding(28605).GetBytes(name).Concat(new byte[16]).Take(16).ToArray();
        }

        /// <summary>
        /// A string with its i32 length.
        /// </summary>
        public static byte[] Text(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            // The length counts UTF-8 bytes, not characters.
            return BitConverter.GetBytes(bytes.Length).Concat(bytes).ToArray();
        }

        public void Dispose()
        {
            foreach (TcpClient client in m_clients)
            {
                client.Close();
            }
            Service.Service(new DeleteInstrument(Settings.Id));
            Service.GoodBye(Tune.Guid);
        }

        private static byte[] ReadExactly(NetworkStream stream, int count)
        {
            byte[] buffer = new byte[count];
            for (int offset = 0; offset < count;)
            {
                // Read may return fewer bytes than asked for. A return of 0 means the peer closed
                // the connection.
                int read = stream.Read(buffer, offset, count - offset);
                if (read == 0)
                {
                    throw new EndOfStreamException();
                }
                offset += read;
            }
            return buffer;
        }

        private readonly List<TcpClient> m_clients = new List<TcpClient>();
    }
}
