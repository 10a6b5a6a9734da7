/*
 * Maps an instrument log level to a MessageClass level and carries the instrument's bit 31 over
 * into the result.
 */
namespace Brimerel.Prometheus.Cmd.Net.Urgent
{
    /// <summary>
    /// Maps the log levels of the instrument to message classes.
    /// </summary>
    public static class MessageClassConverter
    {
        /// <summary>
        /// Convert an instrument log level; bit 31 is kept.
        /// </summary>
        public static MessageClass Convert(InstrumentMessageClass instrumentClass)
        {
            // LogMissing is -1, which has every bit set, so it has to be caught first; otherwise
            // masking would leave 0x7FFFFFFF and it would become a flagged Critical.
            if (instrumentClass == InstrumentMessageClass.LogMissing)
            {
                return MessageClass.Warning;
            }
            MessageClass flag = (int)instrumentClass < 0 ? unchecked((MessageClass)0x80000000) : MessageClass.Undefined;
            // Masking clears bit 31, so 0x80000003 matches LogError and returns Error with the
            // 0x80000000 flag.
            switch (instrumentClass & (InstrumentMessageClass)int.MaxValue)
            {
                case InstrumentMessageClass.LogIdentification:
                    return MessageClass.Status | flag;
                case InstrumentMessageClass.LogInformation:
                    return MessageClass.Info | flag;
                case InstrumentMessageClass.LogWarning:
                    return MessageClass.Warning | flag;
                case InstrumentMessageClass.LogError:
                    return MessageClass.Error | flag;
                // LogErrorHigh and every unlisted level end up here.
                default:
                    return MessageClass.Critical | flag;
            }
        }
    }
}
