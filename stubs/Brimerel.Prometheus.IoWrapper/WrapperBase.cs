// Stand-in for the instrument IO wrapper library (ExactiveIoWrapper): the wrapper factory and its scan event builder.
namespace Brimerel.Prometheus.IoWrapper
{
    /// <summary>
    /// Creates the wrappers around the IO library's objects.
    /// </summary>
    public sealed class WrapperBase
    {
        public static WrapperBase Singleton
        {
            get { return m_singleton; }
        }

        public ScanEventBuilder CreateScanEventBuilder()
        {
            return new ScanEventBuilder();
        }

        private static readonly WrapperBase m_singleton = new WrapperBase();
    }

    /// <summary>
    /// Wrapper of the IO library's scan event builder.
    /// </summary>
    public sealed class ScanEventBuilder
    {
        /// <summary>
        /// The wrapped implementation; this library is managed, so it is the builder itself.
        /// </summary>
        public object GetObject()
        {
            return this;
        }
    }
}
