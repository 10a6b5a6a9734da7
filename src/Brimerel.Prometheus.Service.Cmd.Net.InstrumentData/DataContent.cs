/*
 * Wraps a shared-memory block and its parsed chunk list as a command; DataInterpreter builds it
 * after checking an IdcData packet. The command holds one user count on the mapping. Revealed or
 * Dispose gives that count back, and the finalizer covers the case where neither ran. Revealed
 * swaps the field to null atomically, so only the first caller decrements. Dispose lets only its
 * first call through and stops the finalizer from running later. The chunk offsets are relative to
 * the start of the mapping, so readers add them to the mapping's Address.
 */
using System;
using System.Text;
using System.Threading;

using Brimerel.Prometheus.Data;
using Brimerel.Prometheus.Data.SharedMemory;
using Brimerel.Prometheus.Cmd;
using Brimerel.Prometheus.IO;

namespace Brimerel.Prometheus.Service.Cmd.Net.InstrumentData
{
    class DataContent : Brimerel.Prometheus.Cmd.Net.InstrumentData.BaseCommand, IDisposable
    {
		/// <summary>
		/// Mapping that holds the packet payload; null once its user count has been released.
		/// </summary>
		MemoryMappedFile m_sharedMemory;
		ulong m_requestId;
		/// <summary>
		/// One entry per sub-packet; each has a type, a length and an offset from the start of the
		/// mapping.
		/// </summary>
		ScanEventChunk[] m_chunks;
		private static event DataContentEventHandler m_handler;
		/// <summary>
		/// Disposal flag kept as an int so Interlocked.Exchange can test and set it in one step.
		/// </summary>
		private int m_disposed;

		#region IDisposable Members

		~DataContent()
		{
			// The flag is set directly here because a finalizer runs only once and has no other
			// thread to race with.
			m_disposed = 1;
			Dispose(false);
		}

		protected void Dispose(bool disposeEvenManagedStuff)
		{
			// The mapping's user count is decremented at most once here, because the field is
			// cleared right after.
			if (m_sharedMemory != null)
			{
				m_sharedMemory.DecrementUsers();
				m_sharedMemory = null;
			}
			m_chunks = null;
		}

		public bool Disposed
		{
			get { return m_disposed != 0; }
		}

		public void Dispose()
		{
			// Exchange returns the old value, so only the first caller sees 0 and goes on to
			// release; later calls return at once.
			if (Interlocked.Exchange(ref m_disposed, 1) != 0)
				return;
			Dispose(true);
			// Without this, the finalizer would run Dispose(false) again later, though it would
			// find the field already cleared.
			GC.SuppressFinalize(this);
		}

		#endregion
		
		public DataContent(Connection connection, ulong requestId, MemoryMappedFile sharedMemory, ScanEventChunk[] chunkList) : base(connection)
        {
            m_requestId = requestId;
			m_sharedMemory = sharedMemory;
			m_chunks = chunkList;
        }
        public static event DataContentEventHandler Handler
        {
            add
			{
				m_handler += value; 
			}
            remove
			{
				m_handler -= value; 
			}
        }
        /// <summary>Runs the event subscribers</summary>
        public override void Fire()
        {
            DebugFire();
            if(m_handler != null)
            {
                m_handler(this, new DataContentEventArgs(this));
            }
        }
        /// <summary>overridden</summary>
        public override void Revealed()
        {
			// Atomic swap to null, so a concurrent Revealed, or a later Dispose, finds nothing
			// left to decrement.
			MemoryMappedFile mem = Interlocked.Exchange(ref m_sharedMemory, null);
			if (mem != null)
			{
				mem.DecrementUsers();
			}
        }
        /// <summary>
        /// provides debug output
        /// </summary>
        public override string DebugDescription
        {
            get
            {
                StringBuilder str = new StringBuilder(256);
                str.Append(GetType().Name);
                str.Append('[');
                str.Append(Id);
                if(NetId != null)
                {
                    str.Append('n');
                    str.Append(NetId??0);
                }
                str.Append(", ");
                if(Connection != null)
                {
                    str.Append(Connection.DebugString);
                }
				str.Append(" \"");
				str.Append(SharedMemory.Name);
				str.Append("\" of size ");
				// The description reports the mapping's name, its total size and the chunk count,
				// for example "\"x\" of size 60 in 3 pieces".
				str.Append(SharedMemory.Size);
				str.Append(" in ");
				str.Append(m_chunks.Length);
				str.Append(" pieces]");
                return str.ToString();
            }
        }
		public ulong RequestId { get { return m_requestId; } }
		public MemoryMappedFile SharedMemory { get { return m_sharedMemory; } private set { m_sharedMemory = value; } }
		public ScanEventChunk[] Chunks { get { return m_chunks; } private set { m_chunks = value; } }
	}

	///<summary>Passes the command to the event subscribers.</summary>
	class DataContentEventArgs : System.EventArgs
    {
        DataContent m_command;

        /// <summary>Constructs a new instance of this arguments IDataContentEventArgs</summary>
        /// <param name="command">the command that is the sender of the event</param>
        public DataContentEventArgs(DataContent command)
        : base()
        {
            m_command = command;
        }

        /// <summary>Returns the command that raised the event.</summary>
        public DataContent Command
        {
            get
            {
                return m_command;
            }
        }
	}
}
