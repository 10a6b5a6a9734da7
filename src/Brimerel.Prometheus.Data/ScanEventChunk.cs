using System;

namespace Brimerel.Prometheus.Data
{
    /// <summary>
    /// One chunk of a scan in shared memory: type, size and the offset of its bytes from the start of the memory.
    /// </summary>
    [Serializable]
    public struct ScanEventChunk
    {
        public int IntType { get; set; }

        public InstrumentDataPacket Type
        {
            get { return (InstrumentDataPacket)IntType; }
        }

        public long LongSize { get; set; }

        public IntPtr DataOffset { get; set; }
    }
}
