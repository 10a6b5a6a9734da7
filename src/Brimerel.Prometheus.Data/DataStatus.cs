namespace Brimerel.Prometheus.Data
{
    /// <summary>
    /// Severity of a control tree value (used by the console node), plus the <see cref="Text"/> flag.
    /// 32-bit: the instrument sends it in 4 bytes.
    /// </summary>
    public enum DataStatus
    {
        Information = 1,
        Warning = 2,
        Error = 3,
        Exception = 4,
        Critical = 5,
        Fatal = 6,
        /// <summary>The text is to be prefixed with its severity.</summary>
        Text = 0x100,
        /// <summary>No severity given; contains the Text bit.</summary>
        Auto = -1
    }
}
