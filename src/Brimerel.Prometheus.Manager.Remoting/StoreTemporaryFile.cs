using System;

namespace Brimerel.Prometheus.Manager.Remoting
{
    /// <summary>
    /// Store a temporary file inside the instrument directory; it lives until it is replaced or the instrument server ends.
    /// </summary>
    [Serializable]
    public class StoreTemporaryFile : ServicedInstrumentCommand
    {
        public StoreTemporaryFile(int id, string filename, byte[] content)
            : base(id)
        {
            m_filename = filename;
            m_content = content;
        }

        public string Filename
        {
            get { return m_filename; }
        }

        public byte[] Content
        {
            get { return m_content; }
        }

        private readonly string m_filename;
        private readonly byte[] m_content;
    }
}
