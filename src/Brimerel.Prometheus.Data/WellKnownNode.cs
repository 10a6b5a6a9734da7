namespace Brimerel.Prometheus.Data
{
    /// <summary>
    /// The well-known nodes of the instrument control tree, the switchable form of the
    /// <see cref="ControlTreeHandle"/> statics (same values, four ASCII characters read little-endian).
    /// </summary>
    public enum WellKnownNode : ulong
    {
        Root = 0,
        Version = 0x73726556,
        UserRole = 0x656c6f52,
        CoreProperties = 0x706f7250,
        ConsoleMessage = 0x736e6f43,
        VirtualInstrument = 0x74726956,
        Procedures = 0x636f7250,
        Acquisition = 0x75716341,
        TuneFile = 0x656e7554,
        MethodValidation = 0x6c61564d
    }
}
