// Stand-in for an Exactive instrument: it plays one instrument against a running ExactiveService over the
// instrument's own wire protocols (urgent datagrams, control, request and data ports) and prints every packet it receives.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Brimerel.Prometheus.Stubs.Instrument
{
    /// <summary>
    /// Usage: Instrument host basePort name [file ...]. The instrument boots (UrgBoot), connects its control port,
    /// answers subscriptions, context menu requests and executed items from its small control tree and waits until
    /// the service has taken its values (the first executed item). It logs a line (UrgMessage), acquires a few scans
    /// and analog traces into a raw file (data port), writes each named file into the instrument directory and reads
    /// it back, asks for the service's values and converts the raw file (request port). It then stays connected
    /// until stdin ends. Every packet is a little-endian {u32 code | u64 size of the rest | u64 id | payload}; codes
    /// are four ASCII characters.
    /// </summary>
    internal sealed class Instrument
    {
        private static int Main(string[] args)
        {
            int basePort;
            if (args.Length < 3 || !int.TryParse(args[1], out basePort))
            {
                Console.WriteLine("Usage: Instrument host basePort name [file ...]");
                return 1;
            }
            try
            {
                new Instrument(args[0], basePort, args[2]).Run(args.Skip(3).ToArray());
                return 0;
            }
            catch (Exception e) when (e is IOException || e is SocketException)
            {
                Console.WriteLine("Connection ended: " + e.Message);
                return 1;
            }
        }

        private Instrument(string host, int basePort, string name)
        {
            m_address = Dns.GetHostAddresses(host).First(address => address.AddressFamily == AddressFamily.InterNetwork);
            m_basePort = basePort;
            m_name = name;
            m_nodes[0] = new Node("Root", name);
            m_nodes[0x73726556] = new Node("Version", "0011223344AA;1.2;Stand-in;" + name + ";1");
            m_nodes[0x656c6f52] = new Node("UserRole", "Tune");
            m_nodes[0x706f7250] = new Node("CoreProperties", "InstrumentType=0;AdMask=3");
            m_nodes[0x736e6f43] = new Node("ConsoleMessage", "Stand-in instrument " + name + " is ready");
            m_nodes[0x1001] = new Node("SprayVoltage", "3.50");
            m_nodes[0x1002] = new Node("CapillaryTemperature", "275.0");
        }

        /// <summary>
        /// Boot, connect, acquire and use the request port as the class summary says, then wait for the end of stdin.
        /// </summary>
        private void Run(string[] files)
        {
            SendUrgent(Urgent("Boot"));
            m_control = Connect(2);
            Send(m_control, Packet("Init", NextId(), BitConverter.GetBytes(Version), Name()));
            new Thread(ControlLoop) { IsBackground = true }.Start();

            m_acknowledged.WaitOne(5000);
            SendUrgent(Urgent("Mesg", BitConverter.GetBytes(1), new byte[4], Encoding.UTF8.GetBytes("Instrument " + m_name + " has booted")));

            string rawFile = "standin-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".raw";
            NetworkStream data = Connect(3);
            Send(data, Packet("Init", NextId(), BitConverter.GetBytes(Version), Name()));
            string header = "RawFileName=" + rawFile + "\nSampleName=Stand-in sample\nComment=Acquired by the stand-in instrument";
            Request(data, "data", Packet("Star", NextId(), BitConverter.GetBytes(4), Element("Name", header),
                Element("Ldef", "Vacuum;Temperature"), Element("Tbas", "InjectionTime"), Element("Filt", "SprayVoltage;CapillaryTemperature")));
            for (int scan = 1; scan <= 5; scan++)
            {
                double time = scan * 0.1;
                Request(data, "data", Packet("Data", NextId(), BitConverter.GetBytes(1), Element("Data", Spectrum(time, scan))));
                Request(data, "data", Packet("Anlg", NextId(), String(FormattableString.Invariant($"Time={time};AD1={scan * 0.5};AD2={scan * 1.5}"))));
            }
            Request(data, "data", Packet("End ", NextId()));

            NetworkStream request = Connect(1);
            Request(request, "request", Packet("Init", NextId(), BitConverter.GetBytes(Version), Name()));
            foreach (string file in files)
            {
                uint timestamp = (uint)(File.GetLastWriteTimeUtc(file) - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                byte[] content = File.ReadAllBytes(file);
                Request(request, "request", Packet("Writ", NextId(), BitConverter.GetBytes(0u), BitConverter.GetBytes(timestamp),
                    String(Path.GetFileName(file)), BitConverter.GetBytes((long)content.Length), content));
                Request(request, "request", Packet("Read", NextId(), String(Path.GetFileName(file))));
            }
            foreach (string tag in new[] { "InstrumentName", "RegistryName", "InstrumentDirectory", "Properties", "ServiceVersion" })
            {
                Request(request, "request", Packet("Info", NextId(), String(tag)));
            }
            Request(request, "request", Packet("Conv", NextId(), String(rawFile)));
            Request(request, "request", Packet("Read", NextId(), String(rawFile + ".chromatogram")));

            Console.WriteLine("Instrument " + m_name + " stays connected until stdin ends.");
            while (Console.ReadLine() != null)
            {
            }
            m_leaving = true;
        }

        /// <summary>
        /// Read the control port: print each packet and answer subscriptions with the structure (for the root) and
        /// the values, context menu requests with the node's menu, and "Set" items by changing the node's value.
        /// </summary>
        private void ControlLoop()
        {
            try
            {
                while (true)
                {
                    byte[] packet = Receive(m_control, "control");
                    string code = Encoding.ASCII.GetString(packet, 0, 4);
                    if (code == "Subs" || code == "UnSu")
                    {
                        List<KeyValuePair<uint, ulong>> watched = new List<KeyValuePair<uint, ulong>>();
                        for (int i = 0; i < BitConverter.ToInt32(packet, 20); i++)
                        {
                            KeyValuePair<uint, ulong> entry = new KeyValuePair<uint, ulong>(BitConverter.ToUInt32(packet, 24 + 12 * i),
                                BitConverter.ToUInt64(packet, 28 + 12 * i));
                            Console.WriteLine("  {0} 0x{1:X8}:0x{2:X}", code, entry.Key, entry.Value);
                            m_subscriptions.Remove(entry);
                            if (code == "Subs" && m_nodes.ContainsKey(entry.Value))
                            {
                                m_subscriptions.Add(entry);
                                watched.Add(entry);
                            }
                        }
                        foreach (KeyValuePair<uint, ulong> root in watched.Where(entry => entry.Value == 0))
                        {
                            SendStructure(root.Key);
                        }
                        SendView(watched);
                        continue;
                    }
                    uint owner = BitConverter.ToUInt32(packet, 20);
                    ulong handle = BitConverter.ToUInt64(packet, 24);
                    if (code == "ConG")
                    {
                        Console.WriteLine("  ConG 0x{0:X8}:0x{1:X}", owner, handle);
                        Send(m_control, Packet("ConS", NextId(), BitConverter.GetBytes(owner), BitConverter.GetBytes(handle), BitConverter.GetBytes(2),
                            String("Set"), String("Set value"), String("Sets the value of the node"), String(""),
                            String("Show"), String("Show value"), String("Sends the value of the node again"), String("")));
                    }
                    else if (code == "ConE")
                    {
                        int nameLength = BitConverter.ToInt32(packet, 32);
                        string item = Encoding.UTF8.GetString(packet, 36, nameLength);
                        string argument = Encoding.UTF8.GetString(packet, 40 + nameLength, BitConverter.ToInt32(packet, 36 + nameLength));
                        Console.WriteLine("  ConE 0x{0:X8}:0x{1:X} {2}({3})", owner, handle, item, argument);
                        m_acknowledged.Set();
                        Node node;
                        if ((item == "Set" || item == "Show") && m_nodes.TryGetValue(handle, out node))
                        {
                            node.Value = item == "Set" ? argument : node.Value;
                            SendView(m_subscriptions.Where(subscription => subscription.Value == handle).ToList());
                        }
                    }
                }
            }
            catch (IOException e)
            {
                if (!m_leaving)
                {
                    Console.WriteLine("Control connection ended: " + e.Message);
                }
            }
        }

        /// <summary>
        /// IccStructure: every node below the root, owned by the subscriber.
        /// </summary>
        private void SendStructure(uint subscriber)
        {
            List<byte[]> parts = new List<byte[]> { BitConverter.GetBytes(m_nodes.Count - 1) };
            foreach (KeyValuePair<ulong, Node> node in m_nodes.Where(n => n.Key != 0))
            {
                parts.Add(BitConverter.GetBytes(subscriber));
                parts.Add(BitConverter.GetBytes(node.Key));
                parts.Add(BitConverter.GetBytes(0UL));
                parts.Add(BitConverter.GetBytes(0));
                parts.Add(String(node.Value.Name));
            }
            Send(m_control, Packet("Stru", NextId(), parts.ToArray()));
        }

        /// <summary>
        /// IccView of the watched nodes (none: nothing is sent), each as owner, node, status Information, the value and two empty texts.
        /// </summary>
        private void SendView(List<KeyValuePair<uint, ulong>> watched)
        {
            if (watched.Count == 0)
            {
                return;
            }
            List<byte[]> parts = new List<byte[]> { BitConverter.GetBytes(watched.Count) };
            foreach (KeyValuePair<uint, ulong> entry in watched)
            {
                parts.Add(BitConverter.GetBytes(entry.Key));
                parts.Add(BitConverter.GetBytes(entry.Value));
                parts.Add(BitConverter.GetBytes(1));
                parts.Add(String(m_nodes[entry.Value].Value));
                parts.Add(String(""));
                parts.Add(String(""));
            }
            Send(m_control, Packet("View", NextId(), parts.ToArray()));
        }

        /// <summary>
        /// Send a packet on the request or data port and print the service's answer.
        /// </summary>
        private static void Request(NetworkStream stream, string port, byte[] packet)
        {
            Console.WriteLine("-> {0} {1}", port, Encoding.ASCII.GetString(packet, 0, 4));
            Send(stream, packet);
            Receive(stream, port);
        }

        /// <summary>
        /// The next packet; printed with the fields of the answers the service sends.
        /// </summary>
        private static byte[] Receive(NetworkStream stream, string port)
        {
            byte[] header = ReadExactly(stream, 12);
            byte[] packet = header.Concat(ReadExactly(stream, (int)BitConverter.ToInt64(header, 4))).ToArray();
            string code = Encoding.ASCII.GetString(packet, 0, 4);
            string details = "";
            if (packet.Length >= 28 && code == "Repl")
            {
                details = "request " + BitConverter.ToUInt64(packet, 20) + " status " + BitConverter.ToUInt32(packet, 28);
            }
            else if (packet.Length >= 40 && code == "Data")
            {
                long length = BitConverter.ToInt64(packet, 32);
                details = "request " + BitConverter.ToUInt64(packet, 20) + ", " + length + " bytes: " +
                    Encoding.UTF8.GetString(packet, 40, (int)Math.Min(length, 200)).Replace("\n", " | ");
            }
            else if (packet.Length >= 32 && code == "Note")
            {
                details = "request " + BitConverter.ToUInt64(packet, 20) + ": " + Encoding.UTF8.GetString(packet, 32, BitConverter.ToInt32(packet, 28));
            }
            Console.WriteLine("<- {0} {1} id {2} {3}", port, code, BitConverter.ToUInt64(packet, 12), details);
            return packet;
        }

        private NetworkStream Connect(int offset)
        {
            TcpClient client = new TcpClient();
            client.Connect(m_address, m_basePort + offset);
            return client.GetStream();
        }

        private void SendUrgent(byte[] datagram)
        {
            using (UdpClient client = new UdpClient())
            {
                client.Send(datagram, datagram.Length, new IPEndPoint(m_address, m_basePort));
            }
            Console.WriteLine("-> urgent " + Encoding.ASCII.GetString(datagram, 0, 4));
        }

        private static void Send(NetworkStream stream, byte[] packet)
        {
            lock (stream)
            {
                stream.Write(packet, 0, packet.Length);
            }
        }

        /// <summary>
        /// An urgent datagram: code, version and name, then the parts (UrgMessage: i32 message class, 4 unused bytes, text).
        /// </summary>
        private byte[] Urgent(string code, params byte[][] parts)
        {
            return Encoding.ASCII.GetBytes(code).Concat(BitConverter.GetBytes(Version)).Concat(Name()).Concat(parts.SelectMany(part => part)).ToArray();
        }

        private static byte[] Packet(string code, ulong id, params byte[][] parts)
        {
            byte[] payload = parts.SelectMany(part => part).ToArray();
            return Encoding.ASCII.GetBytes(code).Concat(BitConverter.GetBytes((long)payload.Length + 8))
                .Concat(BitConverter.GetBytes(id)).Concat(payload).ToArray();
        }

        /// <summary>
        /// An element of IdcStart or a chunk of IdcData: i32 type, i64 size and the bytes.
        /// </summary>
        private static byte[] Element(string type, string text)
        {
            return Element(type, Encoding.UTF8.GetBytes(text));
        }

        private static byte[] Element(string type, byte[] bytes)
        {
            return Encoding.ASCII.GetBytes(type).Concat(BitConverter.GetBytes((long)bytes.Length)).Concat(bytes).ToArray();
        }

        /// <summary>
        /// A spectrum chunk: f64 time in minutes, i32 n and n (f64 m/z, f64 intensity) pairs.
        /// </summary>
        private static byte[] Spectrum(double time, int scan)
        {
            IEnumerable<byte> bytes = BitConverter.GetBytes(time).Concat(BitConverter.GetBytes(3));
            for (int peak = 0; peak < 3; peak++)
            {
                bytes = bytes.Concat(BitConverter.GetBytes(195.09 + 100 * peak)).Concat(BitConverter.GetBytes(1000.0 * scan * (peak + 1)));
            }
            return bytes.ToArray();
        }

        /// <summary>
        /// A string with its i32 length, UTF-8.
        /// </summary>
        private static byte[] String(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            return BitConverter.GetBytes(bytes.Length).Concat(bytes).ToArray();
        }

        /// <summary>
        /// The instrument name, 16 bytes ISO-8859-15 padded with NULs.
        /// </summary>
        private byte[] Name()
        {
            byte[] bytes = new byte[16];
            Encoding.GetEncoding(28605).GetBytes(m_name.Length > 16 ? m_name.Substring(0, 16) : m_name).CopyTo(bytes, 0);
            return bytes;
        }

        private ulong NextId()
        {
            return (ulong)Interlocked.Increment(ref m_lastId);
        }

        private static byte[] ReadExactly(NetworkStream stream, int count)
        {
            byte[] buffer = new byte[count];
            for (int offset = 0; offset < count;)
            {
                int read = stream.Read(buffer, offset, count - offset);
                if (read == 0)
                {
                    throw new EndOfStreamException("closed by the service");
                }
                offset += read;
            }
            return buffer;
        }

        /// <summary>
        /// A node of the control tree: its name and value.
        /// </summary>
        private sealed class Node
        {
            public Node(string name, string value)
            {
                Name = name;
                Value = value;
            }

            public readonly string Name;
            public string Value;
        }

        /// <summary>Instrument version 1.2 (major in the high 16 bits).</summary>
        private const uint Version = 0x00010002;
        private readonly IPAddress m_address;
        private readonly int m_basePort;
        private readonly string m_name;
        private readonly SortedDictionary<ulong, Node> m_nodes = new SortedDictionary<ulong, Node>();
        private readonly List<KeyValuePair<uint, ulong>> m_subscriptions = new List<KeyValuePair<uint, ulong>>();
        private readonly ManualResetEvent m_acknowledged = new ManualResetEvent(false);
        private NetworkStream m_control;
        private volatile bool m_leaving;
        private long m_lastId;
    }
}
