namespace Brimerel.Prometheus.Data
{
    /// <summary>
    /// Model names of the instrument types.
    /// </summary>
    public static class SpecificInstrument
    {
        /// <summary>
        /// Model name of an instrument type (OfflineInstrumentProperties.InstrumentType): 1 "Exactive Plus",
        /// 2 "Q Exactive", any other "Exactive". Never null, usable as a file name.
        /// </summary>
        public static string GetName(int instrumentType)
        {
            switch (instrumentType)
            {
                case 1:
                    return "Exactive Plus";
                case 2:
                    return "Q Exactive";
                default:
                    return "Exactive";
            }
        }
    }
}
