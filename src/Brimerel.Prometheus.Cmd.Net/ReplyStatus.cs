namespace Brimerel.Prometheus.Cmd.Net
{
    /// <summary>
    /// Result code of a request, sent to the instrument as u32.
    /// </summary>
    public enum ReplyStatus
    {
        Success = 0,
        Ok = Success,
        OK = Success,
        Fail = 1,
        UnknownFailure = Fail,
        Timeout = 2,
        ItemUnknown = 3,
        TypeMismatch = ItemUnknown,
        OutOfMemory = 4
    }
}
