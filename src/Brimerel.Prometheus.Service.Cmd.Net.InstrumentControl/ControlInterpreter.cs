/*
 * Parses instrument control packets arriving over TCP and turns them into service commands. Raw
 * reads go through NetToCmd into a TcpPacketGluer, which calls AnalyseWholePacket with a
 * reassembled packet. AnalyseWholePacket checks the 20-byte header (code, size and network id). It
 * then decodes an init, structure, view or context-menu body field by field, tracking the current
 * offset and the bytes still unread. A valid packet is wrapped in ControlData and queued on the
 * TcpServer. A malformed body gets an error TextMessage on the connection's reply queue, and an
 * inconsistent header closes the connection.
 */
using System;
using System.Text;
using Brimerel.Prometheus.Cmd;
using Brimerel.Prometheus.Cmd.Internal;
using Brimerel.Prometheus.Cmd.Net.Base;
using Brimerel.Prometheus.Cmd.Net.InstrumentControl;
using Brimerel.Prometheus.Cmd.Net.Urgent;
using Brimerel.Prometheus.Data;
using Brimerel.Prometheus.IO;
using Brimerel.Prometheus.Service.IO;

namespace Brimerel.Prometheus.Service.Cmd.Net.InstrumentControl
{
    class ControlInterpreter : ICommandInterpreter
    {
        /// <summary>
        /// Reassembles TCP reads into whole packets and hands each one to AnalyseWholePacket
        /// through the delegate set up in the constructor.
        /// </summary>
        private TcpPacketGluer m_gluer;
        /// <summary>
        /// Used only for the fixed 16-byte instrument name of IccInit; every other string in the
        /// packets is decoded with m_encoder.
        /// </summary>
        private Encoding m_encoder8859_15;
        private Encoding m_encoder = ServiceCommand.Encoding;
        /// <summary>
        /// Byte offsets within a packet: the int32 code sits at 0 and the int64 size at 4. The
        /// 8-byte network id follows at 12, so the common header ends at 20, the same value as
        /// m_minOverallSize.
        /// </summary>
        private static int m_posCode = 0;
        private static int m_posSize = 4;
        private static int m_minOverallSize = 20; //overall packet must be at least this long or probably DoS.
        private TcpServer m_server;

        /// <summary>
        /// maxRequest is only passed through to the gluer; the server is where successfully decoded
        /// commands are queued.
        /// </summary>
        internal ControlInterpreter(TcpServer server, long maxRequest)
        {
            this.m_encoder8859_15 = Encoding.GetEncoding("ISO-8859-15");
            this.m_gluer = new TcpPacketGluer(
                new TcpCommandDelegate(this.AnalyseWholePacket), m_minOverallSize,
                m_posCode, m_posSize, 20, maxRequest, 0);
            this.m_server = server;
        }

        /// <summary>
        /// Called once per reassembled packet. packet.Used is the packet's start offset within
        /// packet.Data, and all field offsets below are relative to it.
        /// </summary>
        private void AnalyseWholePacket(ReadNetworkData packet)
        {
            bool sane = true;
            long length = 0;
            byte[] data = packet.Data;
            int pos = (int)packet.Used;
            Connection connection = packet.Connection;

            // Only the code and size fields are needed to compute the length, so this checks that
            // the buffer holds at least the first 12 bytes of the packet.
            sane = (data.Length >= pos + m_posSize + 8); //have size position and space for timestamp
            if (sane)
            {
                // The size field counts the bytes after itself, so the total is 12 plus its value.
                // For example, a size of 28 gives a 40-byte packet, the only length IccInit
                // accepts.
                length = m_posSize + 8 + BitConverter.ToInt64(packet.Data, pos+m_posSize); //header incl size and timestamp
                // The packet must lie fully inside the buffer and cover at least the 20-byte
                // header, which also keeps the network id read below in range.
                sane = (pos + length <= packet.Data.Length) && (length >= m_minOverallSize);
            }
            if (!sane)
            {
                // A header this inconsistent means reassembly has gone wrong, so the connection is
                // torn down rather than answered.
                connection.Controller.Enqueue(new DestroyConnection(connection, "packet merger internally jammed"));
                return; //bye bye
            }

            int length1, length2;
            string error = null;
            ServiceCommand command = null;
            int id;
            ulong netId = BitConverter.ToUInt64(data, pos + m_posSize + 8);

            InstrumentControlCode code = (InstrumentControlCode)BitConverter.ToInt32(data, pos);
            switch (code)
            {
                case InstrumentControlCode.IccInit:
                    // Init body: a uint32 version at 20 and a 16-byte NUL-padded instrument name
                    // at 24, exactly 40 bytes in all.
                    if (length != 40)
                    {
                        error = string.Format("Malformed IccInit packet, length={0}", length);
                        break;
                    }
                    uint version = BitConverter.ToUInt32(data, pos + 20);
                    string instrument = this.m_encoder8859_15.GetString(data, pos + 24, 16).TrimEnd('\0');
                    command = new ControlInit(connection, netId, version, instrument);
                    break;
                case InstrumentControlCode.IccStructure:
                    if (length < 24)
                    {
                        error = string.Format("Malformed IccStructure packet, length={0}", length);
                        break;
                    }
                    // Structure body: an int32 record count at 20, then that many records from
                    // offset 24 on.
                    int count = BitConverter.ToInt32(data, pos + 20);
                    if (count < 0)
                    {
                        error = string.Format("Malformed IccStructure packet, count={0}", count);
                        break;
                    }
                    // Capacity is capped by how many 28-byte minimum records the remaining bytes
                    // can hold, so a huge count cannot force a huge allocation. For example, a
                    // length of 80 allows at most (80-24)/28 = 2.
                    var structures = new System.Collections.Generic.List<ControlTreeStructure>((int)Math.Min(count, (length - 24) / 28));
                    // From here pos points at the next record and length holds the bytes still
                    // unread; both advance after each record.
                    pos += 24;
                    length -= 24;
                    // A break inside this loop leaves only the loop; error stays set and no
                    // command is built.
                    for (id = 0; id < count; id++)
                    {
                        if (length < 28)
                        {
                            error = string.Format("Malformed IccStructure packet, structure id={0}", id);
                            break;
                        }
                        // Each record holds a uint32 owner at 0, a uint64 handle at 4, a uint64
                        // parent at 12, an int32 info at 20 and an int32 name size at 24, then the
                        // name bytes from 28, for 28 + nameSize bytes in total.
                        var subOwner = new ControlSubscriber(BitConverter.ToUInt32(data, pos));
                        var subHandle = new ControlTreeHandle(BitConverter.ToUInt64(data, pos + 4));
                        var parent = new ControlTreeHandle(BitConverter.ToUInt64(data, pos + 12));
                        var info = (StructureInfo)BitConverter.ToInt32(data, pos + 20);
                        var nameSize = BitConverter.ToInt32(data, pos + 24);
                        // Computed in long so that a name size near int.MaxValue cannot wrap
                        // around and slip past the bounds check.
                        if (nameSize < 0 || 28L + nameSize > length)
                        {
                            error = string.Format("Malformed IccStructure packet, structure id={0}", id);
                            break;
                        }
                        string name = m_encoder.GetString(data, pos + 28, nameSize).TrimEnd('\0');
                        // A name that is empty after trimming NULs, including one with a zero name
                        // size, rejects the whole packet.
                        if (name.Length == 0)
                        {
                            error = string.Format("Malformed IccStructure packet, structure id={0}", id);
                            break;
                        }
                        structures.Add(new ControlTreeStructure(new ControlTreeSubscriber(subOwner, subHandle), parent, info, name));
                        pos += 28 + nameSize;
                        length -= 28 + nameSize;
                    }
                    if (error == null)
                    {
                        // Every byte must belong to a record, so bytes left over after count
                        // records are an error; this break exits the switch.
                        if (length != 0)
                        {
                            error = string.Format("Malformed IccStructure packet, garbage at end of packet");
                            break;
                        }
                        command = new ControlStructure(connection, structures);
                    }
                    break;
                case InstrumentControlCode.IccView:
                    if (length < 24)
                    {
                        error = string.Format("Malformed IccView packet, length={0}", length);
                        break;
                    }
                    count = BitConverter.ToInt32(data, pos + 20);
                    if (count < 0)
                    {
                        error = string.Format("Malformed IccView packet, count={0}", count);
                        break;
                    }
                    // The same capacity cap as for structures, again with 28 bytes as the smallest
                    // possible record.
                    var views = new System.Collections.Generic.List<ControlTreeData>((int)Math.Min(count, (length - 24) / 28));
                    pos += 24;
                    length -= 24;
                    for (id = 0; id < count; id++)
                    {
                        if (length < 28)
                        {
                            error = string.Format("Malformed IccView packet, View id={0}", id);
                            break;
                        }
                        var subOwner = new ControlSubscriber(BitConverter.ToUInt32(data, pos));
                        var subHandle = new ControlTreeHandle(BitConverter.ToUInt64(data, pos + 4));
                        var status = (DataStatus)BitConverter.ToInt64(data, pos + 12);
                        // Record strings are length-prefixed: length1 with the value at 20, then
                        // length2 with data2, then length3 with data3, plus 28 fixed bytes. For
                        // example, lengths 3, 0 and 2 make a 33-byte record.
                        length1 = BitConverter.ToInt32(data, pos + 16);
                        // Each check adds the lengths read so far to the fixed 28 in long
                        // arithmetic, so no string can run past the bytes left.
                        if (length1 < 0 || 28L + length1 > length)
                        {
                            error = string.Format("Malformed IccView packet, View id={0}", id);
                            break;
                        }
                        string value = m_encoder.GetString(data, pos + 20, length1).TrimEnd('\0');
                        // A nonzero length that decodes to nothing but NULs is rejected for the
                        // value and for data2; data3 may be empty.
                        if (value.Length == 0 && length1 > 0)
                        {
                            error = string.Format("Malformed IccView packet, View id={0}", id);
                            break;
                        }
                        length2 = BitConverter.ToInt32(data, pos + 20 + length1);
                        if (length2 < 0 || 28L + length1 + length2 > length)
                        {
                            error = string.Format("Malformed IccView packet, View id={0}", id);
                            break;
                        }
                        string data2 = m_encoder.GetString(data, pos + 24 + length1, length2).TrimEnd('\0');
                        if (data2.Length == 0 && length2 > 0)
                        {
                            error = string.Format("Malformed IccView packet, View id={0}", id);
                            break;
                        }
                        int length3 = BitConverter.ToInt32(data, pos + 24 + length1 + length2);
                        if (length3 < 0 || 28L + length1 + length2 + length3 > length)
                        {
                            error = string.Format("Malformed IccView packet, View id={0}", id);
                            break;
                        }
                        string data3 = m_encoder.GetString(data, pos + 28 + length1 + length2, length3).TrimEnd('\0');
                        views.Add(new ControlTreeData(new ControlTreeSubscriber(subOwner, subHandle), status, value, data2, data3));
                        length -= 28 + length1 + length2 + length3;
                        pos += 28 + length1 + length2 + length3;
                    }
                    if (error == null)
                    {
                        if (length != 0)
                        {
                            error = string.Format("Malformed IccView packet, garbage at end of packet");
                            break;
                        }
                        command = new ControlView(connection, views);
                    }
                    break;
                case InstrumentControlCode.IccShowContextMenu:
                    if (length < 36)
                    {
                        error = string.Format("Malformed IccShowContextMenu packet, length={0}", length);
                        break;
                    }
                    // Context-menu body: a uint32 owner at 20 and a uint64 handle at 24 name the
                    // tree node, an int32 item count sits at 32, and items start at 36.
                    var menuOwner = new ControlSubscriber(BitConverter.ToUInt32(data, pos + 20));
                    var menuHandle = new ControlTreeHandle(BitConverter.ToUInt64(data, pos + 24));
                    count = BitConverter.ToInt32(data, pos + 32);
                    if (count < 0)
                    {
                        error = string.Format("Malformed IccShowContextMenu packet, count={0}", count);
                        break;
                    }
                    // Capacity is capped by the remaining bytes divided by the 16-byte fixed part
                    // of an item.
                    var items = new System.Collections.Generic.List<ControlTreeContextItem>((int)Math.Min(count, (length - 36) / 16));
                    pos += 36;
                    length -= 36;
                    for (id = 0; id < count; id++)
                    {
                        if (length <= 16)
                        {
                            error = string.Format("Malformed IccShowContextMenu packet, View id={0}", id);
                            break;
                        }
                        // Each item holds four length-prefixed strings in order: command, title,
                        // description and user data. Their four 4-byte prefixes make up the 16
                        // fixed bytes.
                        length1 = BitConverter.ToInt32(data, pos);
                        if (length1 < 0 || 16L + length1 > length)
                        {
                            error = string.Format("Malformed IccShowContextMenu packet, View id={0}", id);
                            break;
                        }
                        string cmd = m_encoder.GetString(data, pos + 4, length1).TrimEnd('\0');
                        length2 = BitConverter.ToInt32(data, pos + 4 + length1);
                        if (length2 < 0 || 16L + length1 + length2 > length)
                        {
                            error = string.Format("Malformed IccShowContextMenu packet, View id={0}", id);
                            break;
                        }
                        string title = m_encoder.GetString(data, pos + 8 + length1, length2).TrimEnd('\0');
                        int length3 = BitConverter.ToInt32(data, pos + 8 + length1 + length2);
                        if (length3 < 0 || 16L + length1 + length2 + length3 > length)
                        {
                            error = string.Format("Malformed IccShowContextMenu packet, View id={0}", id);
                            break;
                        }
                        string description = m_encoder.GetString(data, pos + 12 + length1 + length2, length3).TrimEnd('\0');
                        int length4 = BitConverter.ToInt32(data, pos + 12 + length1 + length2 + length3);
                        if (length4 < 0 || 16L + length1 + length2 + length3 + length4 > length)
                        {
                            error = string.Format("Malformed IccShowContextMenu packet, View id={0}", id);
                            break;
                        }
                        string userdata = m_encoder.GetString(data, pos + 16 + length1 + length2 + length3, length4).TrimEnd('\0');
                        ControlTreeContextItem item;
                        // Create decides whether the four strings form a usable item; a false
                        // result rejects the whole menu.
                        if (ControlTreeContextItem.Create(cmd, title, description, userdata, out item))
                            items.Add(item);
                        else
                        {//empty item returned
                            error = string.Format("Malformed IccShowContextMenu packet by the instrument, View id={0}", id);
                            break;
                        }
                        length -= 16 + length1 + length2 + length3 + length4;
                        pos += 16 + length1 + length2 + length3 + length4;
                    }
                    if (error == null)
                    {
                        if (length != 0)
                        {
                            error = string.Format("Malformed IccShowContextMenu packet, garbage at end of packet");
                            break;
                        }
                        command = new ControlShowContextMenu(connection, new ControlTreeSubscriber(menuOwner, menuHandle), items);
                    }
                    break;
                default:
                    error = string.Format("Unknown instrument control packet. code=0x{0:X8}, length={1}", (int)code, length);
                    break;
            }

            // Errors go back to the sending connection as a text message; nothing reaches the
            // server queue.
            if (error != null)
            {
                // BitConverter reads fields in host byte order; on a big-endian host the error
                // path throws instead of replying.
                if (!BitConverter.IsLittleEndian)
                    throw new Exception("Big endian machines are not supported.");
                // Stops in an attached debugger so a malformed packet can be inspected; without a
                // debugger this does nothing.
                if (System.Diagnostics.Debugger.IsAttached)
                    System.Diagnostics.Debugger.Break();
                command = new TextMessage(connection, error, MessageClass.Error);
                connection.ReplyQueue.Enqueue(command);
                return;
            }

            // On success the command is wrapped in ControlData and handed to the server rather
            // than to the reply queue.
            this.m_server.Enqueue(new ControlData(command));
        }

        public void NetToCmd(ReadNetworkData readNetworkData)
        {
            // Feeds the read to the gluer, which calls AnalyseWholePacket for packets it has
            // assembled.
            this.m_gluer.CommandReassemble(readNetworkData);
        }

        public void NetAcknowledgement(SendNetworkData sendNetworkData, string errorDescription)
        {
        }
    }
}
