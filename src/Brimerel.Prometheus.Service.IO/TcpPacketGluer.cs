/*
 * Reassembles a TCP byte stream into whole command packets and hands each to a callback. Each
 * packet begins with a header of m_minSize bytes holding a 4-byte code at m_posCode and an 8-byte
 * size at m_posSize; the size counts bytes after the size field, so total length is size +
 * m_posSize + 8. A partial packet waits on the connection: PendingReads holds the buffer being
 * filled and NeededBytes what it still lacks, and MemoryCopy fills it. Packets whose code
 * IsShmPacket accepts get their body in shared memory.
 */
namespace Brimerel.Prometheus.Service.IO
{
	using System;
	using System.Text;
	using Brimerel.Prometheus.Cmd;
	using Brimerel.Prometheus.Cmd.Net.Base;
	using Brimerel.Prometheus.Data;
	using Brimerel.Prometheus.Data.SharedMemory;
	using Brimerel.Prometheus.IO;
	using System.Runtime.InteropServices;

	/// <summary>
	/// The gluer (packet merger) assembles TCP packets into full command packets.
	/// </summary>
	class TcpPacketGluer
	{
        /// <summary>
        /// May be null, in which case complete packets go nowhere.
        /// </summary>
        private TcpCommandDelegate m_commandCallback;
        private int m_minOverallSize;
        private int m_posSize;
        private int m_posCode;
        /// <summary>
        /// Header length: the largest of posSize + 8, posCode + 4 and headerSize, so both fields
        /// fit.
        /// </summary>
        private int m_minSize;
        /// <summary>
        /// Upper bounds on total packet length, ordinary and shared-memory respectively.
        /// </summary>
        private long m_maxRequest;
		private long m_maxShmRequest;
		public TcpPacketGluer(TcpCommandDelegate commandCallback, int minOverallSize, int posCode, int posSize, int headerSize, long maxRequest, long maxShmRequest)
		{
			this.m_commandCallback = commandCallback;

            this.m_minOverallSize = minOverallSize;
            this.m_posSize = posSize;
            this.m_posCode = posCode;
            // Example: posSize 4, posCode 0, headerSize 16 gives max(12, 4, 16) = 16.
            this.m_minSize = m_posSize + 8;
			if (m_minSize < m_posCode+4)
				m_minSize = m_posCode + 4;
            if (m_minSize < headerSize)
                m_minSize = headerSize;
            m_maxRequest = maxRequest;
			m_maxShmRequest = maxShmRequest;
		}

		/// <summary>
		/// Virtual so a derived gluer can mark codes whose body goes to shared memory; here no code
		/// is.
		/// </summary>
		public virtual bool IsShmPacket(uint code)
		{
			return false;
		}

		/// <summary>
		/// Packet sanity check error handling.
		/// </summary>
		/// <param name="connection"></param>
		/// <returns></returns>
		DestroyConnection MalsizeDetected(Connection connection)
		{
			// A bad size on the first received packet gets the port-scanner message and its own
			// message class.
			if (connection.ReceivedPacketCount <= 1)
				return new DestroyConnection(connection, "Port scanner active or a network program is not properly configured.", Connection.GetPortScannerMessageClass());

			return new DestroyConnection(connection, "packet merger received a malsized packet");
		}

		/// <summary>
		/// Copy memory from received buffer, instead of copying into a temporary buffer allocated by
		/// the gluer.
		/// </summary>
		/// <param name="connection">Current connection (for fatal error)</param>
		/// <param name="source">packet buffer in read order</param>
		/// <param name="dest">packet buffer in write (partner) order</param>
		/// <param name="unfilled">number of bytes to write at start or at end of the buffer, depending if it is in read or in write order</param>
		/// <param name="size"></param>
		/// <returns>false if something went wrong</returns>
		bool MemoryCopy(Connection connection, ReadNetworkData source, ReadNetworkData dest, long unfilled, long size)
		{
			if (size == 0)
				return true;

			string Error = null;

			// The source must be a plain array with size bytes left after Used, and no more than
			// unfilled bytes may be written.
			if (source.SharedMemory != null)
				Error = "source contains shared memory for copy";
			else if (size + source.Used > source.Data.Length)
				Error = "source packet overrun";
			else if (size > unfilled)
				Error = "more data than needed shall be copied";
			else {
				MemoryMappedFile shm = dest.SharedMemory;

				if (shm != null) {
					IntPtr dst = IntPtr.Zero;

					// unfilled counts bytes still missing at the end, so a 100-byte destination
					// missing 30 is written from offset 70.
					long off = shm.Size - unfilled;
					dst = (IntPtr)(shm.Address.ToInt64() + off);

					if (off + size > shm.Size)
						Error = "copy overrun";
					else
						Marshal.Copy(source.Data, (int)source.Used, dst, (int)size);
				} else {
					long off = dest.Data.Length - unfilled;

					if (off + size > dest.Data.Length)
						Error = "copy overrun";
					else
						Array.Copy(source.Data, source.Used, dest.Data, off, size);
				}
			}

			// Any failure destroys the connection and clears its pending reads, so no partial
			// packet survives; callers stop on false.
			if (Error != null) {
				connection.Controller.Enqueue(new DestroyConnection(connection, "packet merger: " + Error));
				connection.PendingReads.Clear();
				connection.NeededBytes = 0;
				return false;
			}

			source.Used += size;

			return true;
		}

		/// <summary>
		/// Reassemble data into TCP commands.
		/// </summary>
		/// <param name="readNetworkData"></param>
		/// <returns></returns>
		public void CommandReassemble(ReadNetworkData readNetworkData)
		{
			// Each pass either feeds the pending packet or starts a new one, until the buffer is
			// used up or the connection is destroyed.
			if (readNetworkData == null || readNetworkData.Data == null)
				return;

			// get connection first
			Connection mainConnection = readNetworkData.Connection;

			while (readNetworkData.Used < readNetworkData.Data.Length) {
				if (mainConnection.PendingReads.Count > 0) {
					ReadNetworkData target = mainConnection.PendingReads.Dequeue();
					long unused = (readNetworkData.Data.Length - readNetworkData.Used);

					// Too few bytes to finish it: copy all that is left, lower NeededBytes and
					// requeue; the buffer is exhausted.
					if (mainConnection.NeededBytes > unused) {
						if (!MemoryCopy(mainConnection, readNetworkData, target, mainConnection.NeededBytes, unused))
							return;

						mainConnection.NeededBytes -= unused;
						mainConnection.PendingReads.Enqueue(target);
						return;
					} else {
						if (!MemoryCopy(mainConnection, readNetworkData, target, mainConnection.NeededBytes, mainConnection.NeededBytes))
							return;

						mainConnection.NeededBytes = 0;
						// A plain buffer of exactly header length can only be a completed header,
						// since full packets of that length are delivered below without being
						// queued.
						if (target.Data.Length == m_minSize && target.SharedMemory == null) {
							// header is complete, the size of the packet is known now
							long Size = BitConverter.ToInt64(target.Data, m_posSize);

							// Example: with m_posSize 4 and a stored size of 20, the packet is 32
							// bytes.
							Size += m_posSize + 8;

							bool isShm = IsShmPacket(BitConverter.ToUInt32(target.Data, m_posCode));

							if ((isShm && Size > m_maxShmRequest) || (!isShm && Size > m_maxRequest) || Size < m_minOverallSize) {
								mainConnection.Controller.Enqueue(MalsizeDetected(mainConnection));
								return;
							}

							// a packet of the header's size is complete already
							if (!isShm && Size == m_minSize) {
								if (m_commandCallback != null)
									m_commandCallback(target);
								continue;
							}

							byte[] buf;
							ReadNetworkData next;
							if (isShm) {
								try {
									buf = new byte[m_minSize];
									Array.Copy(target.Data, 0, buf, 0, m_minSize);
									MemoryMappedFile shm = new MemoryMappedFile(Size);
									Marshal.Copy(buf, 0, shm.Address, m_minSize);
									// The array's size field is rewritten to the header-only
									// value, while the shared memory is sized for the whole
									// packet.
									byte[] sizeBytes = BitConverter.GetBytes((ulong)(m_minSize - m_posSize - 8));
									Array.Copy(sizeBytes, 0, buf, m_posSize, sizeBytes.Length);
									next = new ReadNetworkData(mainConnection, buf, target.Partner);
									next.SharedMemory = shm;
								} catch (Exception ex) {
									mainConnection.Controller.Enqueue(new DestroyConnection(mainConnection, "not enough shared memory to allocate " + Size + " byte: " + ex.Message));
									break;
								}
							} else {
								buf = new byte[Size];
								Array.Copy(target.Data, 0, buf, 0, m_minSize);
								next = new ReadNetworkData(mainConnection, buf, target.Partner);
							}

							// For shared memory MemoryCopy then writes the body at Size -
							// NeededBytes, which is m_minSize, right after the copied header.
							mainConnection.NeededBytes = (int)Size - m_minSize;
							mainConnection.PendingReads.Enqueue(next);
						} else if (m_commandCallback != null)
							m_commandCallback(target);
					}
				} else {
					long available = readNetworkData.Data.Length - readNetworkData.Used;
					byte[] buf;
					// Fewer bytes than a header: buffer them and wait for the rest.
					if (available < m_minSize) {
						buf = new byte[m_minSize];
						Array.Copy(readNetworkData.Data, readNetworkData.Used, buf, 0, available);
						readNetworkData.Used += available;
						mainConnection.NeededBytes = m_minSize - available;
					} else if (IsShmPacket(BitConverter.ToUInt32(readNetworkData.Data, (int)readNetworkData.Used + m_posCode))) {
						buf = new byte[m_minSize];
						Array.Copy(readNetworkData.Data, readNetworkData.Used, buf, 0, m_minSize);
						readNetworkData.Used += m_minSize;
						mainConnection.NeededBytes = 0;
					} else {
						long Size = BitConverter.ToInt64(readNetworkData.Data, (int)readNetworkData.Used + m_posSize);

						Size += m_posSize + 8;

						// Packets >= 2 GB unlikely
						if (Size > m_maxRequest || Size < m_minOverallSize) {
							mainConnection.Controller.Enqueue(MalsizeDetected(mainConnection));
							return;
						}

						// The callback gets the receive buffer itself with Used at the packet
						// start; Used moves past the packet only after it returns.
						if (available >= Size) {
							if (m_commandCallback != null)
								m_commandCallback(readNetworkData);
							readNetworkData.Used += (int)Size;
							continue;
						} else {
							// Partial packet: allocate its full length and copy what has arrived.
							buf = new byte[Size];
							Array.Copy(readNetworkData.Data, readNetworkData.Used, buf, 0, available);
							readNetworkData.Used += available;
							mainConnection.NeededBytes = Size - available;
						}
					}
					mainConnection.PendingReads.Enqueue(new ReadNetworkData(mainConnection, buf, readNetworkData.Partner));
				}
			}
		}
	}
}
