namespace Brimerel.Prometheus.Cmd.Net.Urgent
{
    /// <summary>
    /// Class of a message: the level in the low byte, in ascending order of importance, and flags above it.
    /// </summary>
    public enum MessageClass
    {
        Undefined = 0,
        Normal = Undefined,
        Silent = 1,
        FinestDetailed = 2,
        Detailed = 3,
        Debug = 4,
        Logging = 5,
        Support = 6,
        Info = 7,
        Information = Info,
        INFO = Info,
        Status = 8,
        RealInfo = 9,
        Immutable = 10,
        TrailerExtra = 11,
        Participant = 12,
        Warning = 13,
        WARNING = Warning,
        IncorrectOperation = 14,
        Error = 15,
        Critical = 16,
        ImportantFatal = 17,
        Fatal = 18,
        FATAL = Fatal,
        FatalError = Fatal,

        /// <summary>Flag: the message concerns the instrument user.</summary>
        I = 0x100,
        /// <summary>Flag: a low-priority action is requested.</summary>
        FlagLowAction = 0x200,
        /// <summary>Flag: a high-priority action is requested.</summary>
        FlagHighAction = 0x400,
        /// <summary>Mask of the level and the flags.</summary>
        ClassAndFlags = 0xFFFF,
        /// <summary>The lowest bit of the user interface urgency; the bits above it are the urgency.</summary>
        UiUrgencyMask = 0x10000
    }
}
