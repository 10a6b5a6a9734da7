/*
 * Answers BOOTP requests from configured instruments with their assigned IPv4 address. Start binds
 * UDP port 67 and starts a background thread that receives datagrams and hands each one to Answer.
 * SetServerEntries replaces the MAC-to-address table and the parsed range under m_lock, so the
 * receive thread sees one consistent set. Answer checks the header, looks up the hardware address,
 * builds the reply from the request and sends it to a relay, the client or a subnet broadcast.
 * Dispose closes the socket, which ends the receive loop.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using Brimerel.Prometheus.Manager.IP;

namespace Brimerel.Prometheus.Service.Bootp
{
    /// <summary>
    /// BOOTP server (RFC 951) for the instruments: a BOOTREQUEST whose hardware address is the MAC address
    /// of a configured instrument is answered with the instrument's network address, if that lies in the
    /// address range kept in the registry (<see cref="IpV4.RegistryAddressRangeString"/>). The reply goes to
    /// the relay agent (giaddr), to the address the client already has (ciaddr), or as a broadcast.
    /// A port that cannot be bound shows in <see cref="State"/>.
    /// </summary>
    internal sealed class Server : IDisposable
    {
        public Server()
        {
            // State shows "not started" until Start binds the port.
            m_error = "not started";
        }

        /// <summary>
        /// Listen on the BOOTP server port.
        /// </summary>
        public void Start()
        {
            try
            {
                m_socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                m_socket.EnableBroadcast = true;
                m_socket.Bind(new IPEndPoint(IPAddress.Any, ServerPort));
                // The error is cleared only after Bind succeeds, so a failed bind keeps its
                // message for State.
                m_error = null;
                Thread thread = new Thread(Run);
                thread.IsBackground = true;
                thread.Name = "Bootp";
                thread.Start();
            }
            catch (Exception e)
            {
                // No thread is started in this case, so nothing is answered and State shows this
                // message.
                m_error = "cannot listen on UDP port " + ServerPort + ": " + e.Message;
                if (m_socket != null)
                {
                    m_socket.Close();
                }
            }
        }

        /// <summary>
        /// Serve these instruments, and the address range now in the registry.
        /// </summary>
        public void SetServerEntries(ServerEntry[] entries)
        {
            string range = IpV4.RegistryAddressRangeString;
            IpV4AddressRanges ranges;
            string rangeError = null;
            try
            {
                // For a malformed range, the error message is kept for State instead of being
                // thrown, and the range falls back to the same Parse(null) value the field starts
                // with.
                ranges = IpV4AddressRanges.Parse(range == null ? null : range.Split(','));
            }
            catch (FormatException e)
            {
                ranges = IpV4AddressRanges.Parse(null);
                rangeError = e.Message;
            }
            Dictionary<long, IPAddress> addresses = new Dictionary<long, IPAddress>();
            foreach (ServerEntry entry in entries)
            {
                // Entries with a zero MAC or no address are skipped; for a duplicate MAC the last
                // entry wins.
                if (entry.MacAddress != 0 && entry.NetworkAddress != null)
                {
                    addresses[entry.MacAddress] = entry.NetworkAddress;
                }
            }
            // All four fields are swapped together under the lock, so Answer and State never
            // combine a range from one call with addresses from another.
            lock (m_lock)
            {
                m_addressRange = range;
                m_ranges = ranges;
                m_rangeError = rangeError;
                m_addresses = addresses;
            }
        }

        /// <summary>
        /// The address range served, as the registry held it.
        /// </summary>
        public string AddressRange
        {
            get { return m_addressRange; }
        }

        public string State
        {
            get
            {
                lock (m_lock)
                {
                    if (m_error != null)
                    {
                        return "Boot service: " + m_error;
                    }
                    if (m_rangeError != null)
                    {
                        return "Boot service: the address range \"" + m_addressRange + "\" is malformed: " + m_rangeError;
                    }
                    return "Boot service: " + m_addresses.Count + " instrument(s) in the address range \"" +
                        (m_addressRange ?? "") + "\", " + m_answered + " request(s) answered";
                }
            }
        }

        public void Dispose()
        {
            // Closing the socket makes a blocked ReceiveFrom throw, and the flag makes the loop
            // end whichever exception that is.
            m_disposed = true;
            if (m_socket != null)
            {
                m_socket.Close();
            }
        }

        private void Run()
        {
            // One buffer is reused for every datagram; Answer reads only the received length.
            byte[] request = new byte[1500];
            while (!m_disposed)
            {
                try
                {
                    EndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                    int length = m_socket.ReceiveFrom(request, ref sender);
                    Answer(request, length);
                }
                catch (ObjectDisposedException)
                {
                    // The socket is gone, so the thread ends; a SocketException skips only that
                    // round, including one thrown by SendTo in Answer.
                    return;
                }
                catch (SocketException)
                {
                }
            }
        }

        /// <summary>
        /// Answer a BOOTREQUEST for Ethernet from a known instrument.
        /// </summary>
        private void Answer(byte[] request, int length)
        {
            // The request must be a BOOTREQUEST (op 1) for Ethernet (htype 1, hlen 6) and at least
            // the 236-byte fixed header.
            if (length < MinimumLength || request[0] != BootRequest || request[1] != Ethernet || request[2] != 6)
            {
                return;
            }
            long mac = 0;
            for (int i = 0; i < 6; i++)
            {
                // The six bytes are packed big-endian into the low 48 bits, so 00-1A-2B-3C-4D-5E
                // becomes 0x001A2B3C4D5E.
                mac = (mac << 8) | request[ChaddrOffset + i];
            }
            IPAddress address;
            lock (m_lock)
            {
                // An unknown MAC, or an address outside the current range, gets no reply at all.
                if (!m_addresses.TryGetValue(mac, out address) || !m_ranges.Contains(address))
                {
                    return;
                }
                m_answered++;
            }
            byte[] reply = new byte[ReplyLength];
            // The reply keeps the request's fields such as xid and chaddr; it is padded with zeros
            // to 300 bytes (header plus 64-byte vendor area), and a longer request is cut to 300.
            Array.Copy(request, reply, Math.Min(length, ReplyLength));
            reply[0] = BootReply;
            address.GetAddressBytes().CopyTo(reply, YiaddrOffset);
            IPAddress relay = new IPAddress(BitConverter.ToUInt32(request, GiaddrOffset));
            IPAddress client = new IPAddress(BitConverter.ToUInt32(request, CiaddrOffset));
            // A relay agent is answered on the server port; a client that already has an address
            // gets a unicast; anything else gets a broadcast to port 68.
            IPEndPoint destination = !relay.Equals(IPAddress.Any) ? new IPEndPoint(relay, ServerPort) :
                !client.Equals(IPAddress.Any) ? new IPEndPoint(client, ClientPort) :
                new IPEndPoint(BroadcastFor(address), ClientPort);
            m_socket.SendTo(reply, destination);
        }

        /// <summary>
        /// The broadcast address of the local network the address belongs to, else the limited broadcast.
        /// </summary>
        private static IPAddress BroadcastFor(IPAddress address)
        {
            uint target = BitConverter.ToUInt32(address.GetAddressBytes(), 0);
            foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (UnicastIPAddressInformation unicast in networkInterface.GetIPProperties().UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily == AddressFamily.InterNetwork && unicast.IPv4Mask != null)
                    {
                        uint mask = BitConverter.ToUInt32(unicast.IPv4Mask.GetAddressBytes(), 0);
                        uint own = BitConverter.ToUInt32(unicast.Address.GetAddressBytes(), 0);
                        // Both values are in the same byte order, so masking compares the network
                        // part byte by byte.
                        if ((own & mask) == (target & mask))
                        {
                            return new IPAddress(BitConverter.GetBytes(own | ~mask));
                        }
                    }
                }
            }
            // No local interface is on the target's subnet.
            return IPAddress.Broadcast;
        }

        private const int ServerPort = 67;
        private const int ClientPort = 68;
        private const byte BootRequest = 1;
        private const byte BootReply = 2;
        private const byte Ethernet = 1;
        /// <summary>
        /// Field offsets in the BOOTP header: ciaddr, yiaddr, giaddr, chaddr.
        /// </summary>
        private const int CiaddrOffset = 12;
        private const int YiaddrOffset = 16;
        private const int GiaddrOffset = 24;
        private const int ChaddrOffset = 28;
        private const int MinimumLength = 236;
        private const int ReplyLength = 300;
        private readonly object m_lock = new object();
        private Socket m_socket;
        /// <summary>
        /// Written by the caller's thread and read by the receive thread without the lock.
        /// </summary>
        private volatile bool m_disposed;
        private volatile string m_error;
        private string m_addressRange;
        private string m_rangeError;
        private IpV4AddressRanges m_ranges = IpV4AddressRanges.Parse(null);
        private Dictionary<long, IPAddress> m_addresses = new Dictionary<long, IPAddress>();
        /// <summary>
        /// Incremented only inside m_lock in Answer.
        /// </summary>
        private int m_answered;
    }
}
