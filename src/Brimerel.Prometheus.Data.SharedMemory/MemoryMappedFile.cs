using System;
using System.IO.MemoryMappedFiles;
using System.Threading;

namespace Brimerel.Prometheus.Data.SharedMemory
{
    /// <summary>
    /// Named shared memory of a given size, mapped read/write. It is released when its last user
    /// leaves (<see cref="DecrementUsers"/>) or on <see cref="Dispose"/>.
    /// </summary>
    public class MemoryMappedFile : IDisposable
    {
        /// <summary>
        /// Create and map shared memory; it has one user.
        /// </summary>
        /// <param name="size">Size in bytes</param>
        public MemoryMappedFile(long size)
        {
            m_name = (UseLocalSharedMemory ? "Local\\" : "Global\\") + "Exactive" + Guid.NewGuid().ToString("N");
            m_size = size;
            m_file = System.IO.MemoryMappedFiles.MemoryMappedFile.CreateNew(m_name, size);
            try
            {
                m_view = m_file.CreateViewAccessor(0, size);
            }
            catch
            {
                m_file.Dispose();
                throw;
            }
            m_address = m_view.SafeMemoryMappedViewHandle.DangerousGetHandle();
            m_users = 1;
        }

        /// <summary>
        /// Use session-local names, when global shared memory may not be created.
        /// </summary>
        public static bool UseLocalSharedMemory { get; set; }

        public long Size
        {
            get { return m_size; }
        }

        /// <summary>
        /// Address of the mapping in this process.
        /// </summary>
        public IntPtr Address
        {
            get { return m_address; }
        }

        /// <summary>
        /// Name, under which other processes open the same memory.
        /// </summary>
        public string Name
        {
            get { return m_name; }
        }

        public void IncrementUsers()
        {
            Interlocked.Increment(ref m_users);
        }

        /// <summary>
        /// A user leaves; the last one releases the memory. Calls after that are ignored.
        /// </summary>
        public void DecrementUsers()
        {
            int users;
            do
            {
                users = m_users;
                if (users <= 0)
                {
                    return;
                }
            } while (Interlocked.CompareExchange(ref m_users, users - 1, users) != users);
            if (users == 1)
            {
                Release();
            }
        }

        public void Dispose()
        {
            Interlocked.Exchange(ref m_users, 0);
            Release();
        }

        private void Release()
        {
            m_view.Dispose();
            m_file.Dispose();
        }

        private readonly string m_name;
        private readonly long m_size;
        private readonly System.IO.MemoryMappedFiles.MemoryMappedFile m_file;
        private readonly MemoryMappedViewAccessor m_view;
        private readonly IntPtr m_address;
        private int m_users;
    }
}
