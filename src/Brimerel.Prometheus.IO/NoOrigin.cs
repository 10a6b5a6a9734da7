namespace Brimerel.Prometheus.IO
{
    /// <summary>
    /// The origin of service-wide messages; it belongs to no instrument.
    /// </summary>
    public sealed class NoOrigin : IOrigin
    {
        private NoOrigin()
        {
        }

        public static NoOrigin Singleton
        {
            get { return s_singleton; }
        }

        /// <summary>
        /// Never the id of an instrument.
        /// </summary>
        public int RegistryId
        {
            get { return -1; }
        }

        public string InstrumentName
        {
            get { return string.Empty; }
        }

        private static readonly NoOrigin s_singleton = new NoOrigin();
    }
}
