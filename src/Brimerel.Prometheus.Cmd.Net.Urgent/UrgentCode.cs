namespace Brimerel.Prometheus.Cmd.Net.Urgent
{
    /// <summary>
    /// Codes of the urgent (UDP) datagrams of an instrument, four ASCII characters read little-endian.
    /// </summary>
    public enum UrgentCode
    {
        /// <summary>UrgMessage "Mesg": a log text of the instrument.</summary>
        Message = 0x6773654d,
        /// <summary>UrgBoot "Boot": the instrument has booted.</summary>
        Boot = 0x746f6f42
    }
}
