using System;
using System.Runtime.InteropServices;
using Brimerel.Prometheus.Data;
using Brimerel.Prometheus.Data.SharedMemory;

namespace Brimerel.Prometheus.Service.Core.InstrumentData
{
    /// <summary>
    /// The chunks of one scan in shared memory; valid only while the data server holds the memory.
    /// </summary>
    public sealed class ScanInfo
    {
        public ScanInfo(MemoryMappedFile sharedMemory, ScanEventChunk[] chunks)
        {
            m_sharedMemory = sharedMemory;
            m_chunks = chunks;
        }

        public int Count
        {
            get { return m_chunks.Length; }
        }

        public int ChunkType(int index)
        {
            return m_chunks[index].IntType;
        }

        /// <summary>
        /// Copy of the bytes of a chunk.
        /// </summary>
        public byte[] CopyData(int index)
        {
            byte[] data = new byte[m_chunks[index].LongSize];
            Marshal.Copy(new IntPtr(m_sharedMemory.Address.ToInt64() + m_chunks[index].DataOffset.ToInt64()), data, 0, data.Length);
            return data;
        }

        private readonly MemoryMappedFile m_sharedMemory;
        private readonly ScanEventChunk[] m_chunks;
    }
}
