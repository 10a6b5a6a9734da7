using System;
using System.Linq;

namespace Brimerel.Prometheus.Service.Cmd.Net.InstrumentRequest
{
    /// <summary>
    /// Zero is the default for this enum, so an unset or zero-initialized code reads as IrcUnknown.
    /// Each other member has a fixed explicit value, and casting any other int yields an unnamed
    /// value rather than failing, so check with Enum.IsDefined.
    /// </summary>
    public enum InstrumentRequestCode
    {
        /// <summary>Unknown Instrument Request</summary>
        IrcUnknown = 0,
        /// <summary>Initialize the data transfer.</summary>
        IrcInit    = 0x74696e49,
        /// <summary>Read reply. Send this when ready to send data in reply to IrcRead</summary>
        IrcReply   = 0x6c706552,
        /// <summary>Write data to the acquire computer.</summary>
        IrcWrite   = 0x74697257,
        /// <summary>Read data from data acquisition computer</summary>
        IrcRead    = 0x64616552,

        /// <summary>
        /// Arguments: None.
        /// Response: IrcInfoReply
        /// Read is finished. Stop reading.
        /// String arguments: None
        /// </summary>
        IrcReadDone = 0x61746144,    // read is finished
        
        /// <summary>
        /// Arguments: None,
        /// Reponse: IrcInfoReply
        /// Gets the information about Init parameters.
        /// </summary>
        IrcInfo = 0x6f666e49,

        /// <summary>
        /// Argument: Done 
        /// Response: None
        /// Indicates that the information gathering is done
        /// </summary>
        IrcInfoDone = 0x65746f4e,
        /// <summary>
        /// Argument: None
        /// Response: None
        /// Convert IU data to tic/chromatogram
        /// </summary>
        IrcConvert = 0x766e6f43, // convert Iu data

    }
}
