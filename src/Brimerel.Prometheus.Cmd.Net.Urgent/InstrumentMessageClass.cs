namespace Brimerel.Prometheus.Cmd.Net.Urgent
{
    /// <summary>
    /// Log level an instrument puts into an UrgMessage datagram; bit 31 is a flag.
    /// </summary>
    public enum InstrumentMessageClass
    {
        LogMissing = -1,
        LogIdentification = 0,
        LogInformation = 1,
        LogWarning = 2,
        LogError = 3,
        LogErrorHigh = 4
    }
}
