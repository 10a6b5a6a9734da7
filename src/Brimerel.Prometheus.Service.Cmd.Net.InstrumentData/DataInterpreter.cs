/*
 * Turns reassembled instrument-data packets into commands. NetToCmd hands raw network data to a
 * DataPacketGluer, which calls AnalyseWholePacket once a whole packet is available. Every packet
 * begins with a 20-byte header: a 4-byte code, an 8-byte size counting the bytes after the size
 * field, and an 8-byte request id. The payload of each code is checked strictly, and a valid
 * command goes to the TCP server's queue. A malformed payload becomes an error text message on the
 * connection's reply queue. A header that cannot hold together instead causes a request to destroy
 * the connection.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using Brimerel.Prometheus.Cmd;

using Brimerel.Prometheus.Data;
using Brimerel.Prometheus.Data.SharedMemory;
using Brimerel.Prometheus.IO;

using Brimerel.Prometheus.Cmd.Net;
using Brimerel.Prometheus.Cmd.Net.Base;
using Brimerel.Prometheus.Cmd.Net.InstrumentData;
using Brimerel.Prometheus.Service.IO;
using Brimerel.Prometheus.Cmd.Net.Urgent;


namespace Brimerel.Prometheus.Service.Cmd.Net.InstrumentData
{
    class DataInterpreter : Brimerel.Prometheus.Cmd.ICommandInterpreter
    {
		/// <summary>
		/// Reassembles packets and calls AnalyseWholePacket for each complete one.
		/// </summary>
		DataPacketGluer m_gluer;

		/// <summary>
		/// The code field starts at byte 0 of the header.
		/// </summary>
		const int m_posCode = 0;
		/// <summary>
		/// The 8-byte size field starts at byte 4, so the request id starts at byte 12.
		/// </summary>
		const int m_posSize = 4;
		/// <summary>
		/// 4 code bytes, 8 size bytes and 8 request id bytes.
		/// </summary>
		const int m_minOverallSize = 20;
		/// <summary>
		/// Used only for the fixed 16-byte instrument name in Init packets.
		/// </summary>
		System.Text.Encoding m_encoder8859_15;
		/// <summary>
		/// Shared service encoding used for the Start lists and for trace text.
		/// </summary>
		System.Text.Encoding m_encoder;
		TcpServer m_server;
        /// <summary>
        /// Time of the last valid Start packet, set from Command.GetNow.
        /// </summary>
        long m_startTime;
		internal DataInterpreter(TcpServer server, long maxRequest, long maxShmRequest)
		{
			// Code page 28605 is ISO-8859-15.
			m_encoder8859_15 = Encoding.GetEncoding(28605);
			m_encoder = ServiceCommand.Encoding;
			// The arguments passed are the callback, the minimum size 20, the code position 0, the
			// size position 4, a header size of 20, and the two request size limits.
			m_gluer = new DataPacketGluer(AnalyseWholePacket, m_minOverallSize, m_posCode, m_posSize, 20, maxRequest, maxShmRequest);
			m_server = server;
		}

		/// <summary>
		/// Offsets into data start at packet.Used, so every position is header-relative plus
		/// iOffset. Each branch either builds cmd or sets err, and the tail sends only one of the
		/// two.
		/// </summary>
		void AnalyseWholePacket(ReadNetworkData packet)
		{
			bool isOk = true;
			long overallSize = 0;
			byte[] data = packet.Data;
			int iOffset = (int)packet.Used;
			Connection connection = packet.Connection;
			MemoryMappedFile sharedMemory = null;

			//test for minimum packet size
			isOk = data.Length >= iOffset + m_posSize + 8;
			if (isOk)
			{
				// The size field counts bytes after itself, so 12 is added; a size field of 8
				// gives overallSize 20, a header with no payload.
				overallSize = 0L + m_posSize + 8 + BitConverter.ToInt64(packet.Data, iOffset + m_posSize);
				isOk = iOffset + overallSize <= packet.Data.Length
					&& overallSize >= m_minOverallSize;
			}

			if (!isOk)
			{
				// A header that does not fit the buffer means reassembly has gone wrong, so the
				// connection is torn down instead of answered.
				connection.Controller.Enqueue(new Brimerel.Prometheus.Cmd.Net.Base.DestroyConnection(connection, "packet merger internally jammed"));
				return;
			}
			string err = null;
			ServiceCommand cmd = null;
			InstrumentDataCode ctype = (InstrumentDataCode)BitConverter.ToInt32(data, iOffset);
			ulong requestId = BitConverter.ToUInt64(data, iOffset + m_posSize + 8);
			switch (ctype)
			{
				case InstrumentDataCode.Init:
					{
						uint instVers;
						string instName;
						// An Init packet is 20 header bytes, a 4-byte version and a 16-byte name,
						// 40 bytes in all.
						if (overallSize != 20 + 4 + 16)
						{
							err = String.Format("Malformed IdcInit packet, length={0}", overallSize);
						}
						else
						{
							instVers = BitConverter.ToUInt32(data, iOffset + 20);
							instName = m_encoder8859_15.GetString(data, iOffset + 24, 16).TrimEnd('\0');
							cmd = new DataInit(connection, requestId, instVers, instName);
						}
					}
					break;
				case InstrumentDataCode.Start:
					{
						// At least the 4-byte element count must follow the header.
						if (overallSize <= 20 + 4)
						{
							err = String.Format("Malformed IdcStart packet, length={0}", overallSize);
							break;
						}
                        string nameList = null;
                        string filterList = null;
                        string timebaseList = null;
                        string ldefList = null;
                        // Each element has a 4-byte type, an 8-byte length and then its data.
                        int elementCount = BitConverter.ToInt32(data, iOffset + 20);
                        int iOfs = iOffset + 24;
                        for (int i = 0; i < elementCount; ++i)
                        {
                            // The bound is absolute, overallSize plus packet.Used, because iOfs
                            // indexes the whole buffer.
                            if (iOfs + 12 > overallSize + packet.Used)
                            {
                                err = String.Format("Malformed IdcStart packet, length={0}, minimum={1} in element {2}", overallSize + packet.Used, iOfs + 12, i);
                                break;
                            }
                            long size = BitConverter.ToInt64(data, iOfs + 4);
                            // Lengths must fit in 32 bits before the cast to int.
                            if (size < 0 || size >= (1L << 32))
                            {
                                err = String.Format("Malformed IdcStart packet, claimed length={0} in element {1}", size, i);
                                break;
                            }
                            int usize = (int)size;
                            if (iOfs + 12 + size > overallSize + packet.Used)
                            {
                                err = String.Format("Malformed IdcStart packet, length={0}, maximum={1} in element {2}", size, overallSize + packet.Used - 12 - iOfs, i);
                                break;
                            }
                            // A repeated element type overwrites the list that came before it.
                            switch ((InstrumentDataStart)BitConverter.ToInt32(data, iOfs))
                            {
                                case InstrumentDataStart.DataNameList:
                                    nameList = m_encoder.GetString(data, iOfs + 12, usize).TrimEnd('\0');
                                    break;
                                case InstrumentDataStart.DataLdef:
                                    ldefList = m_encoder.GetString(data, iOfs + 12, usize).TrimEnd('\0');
                                    break;
                                case InstrumentDataStart.DataTbaseNameList:
                                    timebaseList = m_encoder.GetString(data, iOfs + 12, usize).TrimEnd('\0');
                                    break;
                                case InstrumentDataStart.DataFilterList:
                                    filterList = m_encoder.GetString(data, iOfs + 12, usize).TrimEnd('\0');
                                    break;
                                // Elements of type zero are skipped, but their bytes still count
                                // toward the total.
                                case default(InstrumentDataStart):
                                    break;
                                default:
                                    err = String.Format("Malformed IdcStart packet, unknown sub-packet code=0x{0:X8} in element {1}", BitConverter.ToInt32(data, iOfs), i);
                                    break;
                            }
                            if (err != null)
                            {
                                // This break leaves the element loop; the err test after it then
                                // skips building the command.
                                break;
                            }
                            iOfs += 12 + usize;
                        }
                        if (err == null)
                        {
                            // The elements must fill the packet exactly; for example one element
                            // of length 5 ends at Used+41, so overallSize must be 41.
                            if (iOfs != overallSize + packet.Used)
                            {
                                err = String.Format("Malformed IdcStart packet, {0} byte garbage after data.", overallSize + packet.Used - iOfs);
                            }
                            else
                            {
                                cmd = new DataStart(connection, requestId, nameList, filterList, timebaseList, ldefList);
                                m_startTime = Command.GetNow();
                            }
                        }
					}
					break;
				case InstrumentDataCode.End:
					{
						if (overallSize != 20)
						{
							err = String.Format("Malformed IdcEnd packet, length={0}", overallSize);
						}
						else
						{
							cmd = new DataEnd(connection, requestId);
						}
					}
					break;
				case InstrumentDataCode.AnalogTraces:
					{
						if (overallSize < 20 + 4)
						{
							err = String.Format("Malformed IdcAnalogTraces packet, length={0}", overallSize);
							break;
						}
						// A 4-byte text length follows the header; the text may be shorter than
						// what remains, and extra bytes are ignored.
						int len = BitConverter.ToInt32(packet.Data, iOffset + 20);
						if (len < 0 || 20 + 4 + (long)len > overallSize)
						{
							err = String.Format("Malformed IdcAnalogTraces packet content, length={0}", overallSize);
							break;
						}
						string traceinfo = m_encoder.GetString(packet.Data, iOffset + 20 + 4, len).TrimEnd('\0');
						cmd = new DataAnalogTraces(connection, requestId, traceinfo);
					}
					break;
				case InstrumentDataCode.Data:
					{
						// Data packets carry only the header over TCP; the payload arrives as a
						// shared-memory block attached to the packet.
						if (overallSize != 20)
						{
							err = String.Format("Malformed IdcData packet, length={0}", overallSize);
							break;
						}
						if ((sharedMemory = packet.SharedMemory) == null)
						{
							err = String.Format("IdcData doesn't contain a shared memory packet, length={0}", overallSize);
							break;
						}
						// From here on every bound refers to the mapping's size, not the TCP
						// packet.
						overallSize = sharedMemory.Size;
						if (overallSize < 20 + 4)
						{
							// On each rejection after the mapping is taken, it is disposed before
							// breaking out, so no failing path keeps it.
							sharedMemory.Dispose();
							err = String.Format("Malformed IdcData packet, length={0}", overallSize);
							break;
						}
						IntPtr addr = sharedMemory.Address;
						int chunkCount = Marshal.ReadInt32(addr, 20);
						// Each chunk needs at least 12 bytes, so a 60-byte mapping allows at most
						// (60-24)/12 = 3 chunks; never more than 100 whatever the size.
						if (chunkCount <= 0 || chunkCount > 100 || chunkCount > (overallSize - (20 + 4)) / (4 + 8))
						{
							sharedMemory.Dispose();
							err = String.Format("Malformed IdcData packet, # elements claimed to be " + chunkCount);
							break;
						}
						ScanEventChunk[] chunkList = new ScanEventChunk[chunkCount];
						long chunkOffset = 20 + 4;
						for (int i = 0; i < chunkCount; ++i)
						{
							if (chunkOffset + 12 > overallSize)
							{
								sharedMemory.Dispose();
								err = String.Format("Malformed IdcData packet, length={0}, minimum={1} in element {2}", overallSize, chunkOffset + 12, i);
								break;
							}
							chunkList[i].IntType = Marshal.ReadInt32(addr, (int)chunkOffset);
							switch (chunkList[i].Type)
							{
								// A zero type is accepted along with the listed packet types.
								case default(InstrumentDataPacket):
								case InstrumentDataPacket.Data:
								case InstrumentDataPacket.Ldef:
								case InstrumentDataPacket.Tdef:
								case InstrumentDataPacket.FilterList:
								case InstrumentDataPacket.FilterDef:
								case InstrumentDataPacket.TrafficLog:
								case InstrumentDataPacket.TbaseList:
								case InstrumentDataPacket.TbaseItem:
								case InstrumentDataPacket.SpectrumShape:
									break;
								default:
									sharedMemory.Dispose();
									err = String.Format("Malformed IdcData packet, unknown sub-packet code=0x{0:X8} in element {1}", chunkList[i].IntType, i);
									break;
							}
							if (err != null)
							{
								break;
							}
							long size = Marshal.ReadInt64(addr, (int)chunkOffset + 4);
							// The chunk data must fit in what remains after its 12-byte head.
							if (size < 0 || size > overallSize - chunkOffset - 12)
							{
								sharedMemory.Dispose();
								err = String.Format("Malformed IdcData packet, sub-length={0}, maximum={1} in element {2}", size, overallSize - chunkOffset - 12, i);
								break;
							}
							chunkList[i].LongSize = size;
							// Stored as an offset from the mapping's start, not an absolute
							// address.
							chunkList[i].DataOffset = (IntPtr)(chunkOffset + 12);
							chunkOffset += 12 + chunkList[i].LongSize;
						}
						if (err == null)
						{
							// The chunks must end exactly at the mapping's size, or the trailing
							// bytes are reported.
							if (chunkOffset != overallSize)
							{
								sharedMemory.Dispose();
								err = String.Format("Malformed IdcData packet, {0} byte garbage after data.", overallSize - chunkOffset);
							}
							else
							{
								// DataContent now owns the mapping's user count and releases it in
								// Revealed or Dispose.
								cmd = new DataContent(connection, requestId, sharedMemory, chunkList);
							}
						}
					}
					break;
				default:
					err = String.Format("Unknown instrument request packet. code=0x{0:X8}, length={1}", (int)ctype, overallSize);
					break;
			}

			if(err != null)
			{
				// This check runs only on the error path; a big-endian host throws here instead of
				// replying.
				if (!BitConverter.IsLittleEndian)
					throw new Exception("Big endian machines are not supported.");
				// An attached debugger stops here so a malformed packet can be inspected.
				if (System.Diagnostics.Debugger.IsAttached)
					System.Diagnostics.Debugger.Break();

				cmd = new Brimerel.Prometheus.Cmd.Internal.TextMessage(connection, err, MessageClass.Error);
				// Errors go back on the connection's reply queue as an error-class text message,
				// not to the server.
				connection.ReplyQueue.Enqueue(cmd);
				return;
			}
			// Only a fully checked command reaches the server queue.
			m_server.Enqueue(cmd);
		}
		#region ICommandInterpreter Members

		public void NetToCmd(ReadNetworkData readNetworkData)
		{
			// Raw data goes through the gluer; AnalyseWholePacket runs once for each complete
			// packet.
			m_gluer.CommandReassemble(readNetworkData);
		}

		/// <summary>
		/// Send acknowledgements need no action for this protocol.
		/// </summary>
		public void NetAcknowledgement(SendNetworkData sendNetworkData, string errorDescription)
		{
			//not needed
		}

		#endregion
	}

	class DataPacketGluer : TcpPacketGluer
    {
		public DataPacketGluer(TcpCommandDelegate commandCallback, int minOverallSize, int posCode, int posSize, int headerSize, long maxRequest, long maxShmRequest) : base(commandCallback, minOverallSize, posCode, posSize, headerSize, maxRequest, maxShmRequest)
        {
        }

		/// <summary>
		/// Reports true only for the Data code; AnalyseWholePacket expects exactly those packets to
		/// arrive with SharedMemory set.
		/// </summary>
		public override bool IsShmPacket(uint code)
		{
			if((int)code == (int)InstrumentDataCode.Data)
				return true;
			else
				return false;
		}
    }
}
