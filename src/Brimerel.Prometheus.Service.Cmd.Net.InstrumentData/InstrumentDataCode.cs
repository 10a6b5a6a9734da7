namespace Brimerel.Prometheus.Service.Cmd.Net.InstrumentData
{
    /// <summary>
    /// Codes of the packets the instrument sends on the data port, four ASCII characters read
    /// little-endian. The service answers each with "Repl".
    /// </summary>
    public enum InstrumentDataCode
    {
        /// <summary>IdcInit "Init": version and instrument name.</summary>
        Init = 0x74696e49,
        /// <summary>IdcStart "Star": an acquisition starts (header and description texts).</summary>
        Start = 0x72617453,
        /// <summary>IdcEnd "End ": the acquisition ends.</summary>
        End = 0x20646e45,
        /// <summary>IdcAnalogTraces "Anlg": a text with A/D values.</summary>
        AnalogTraces = 0x676c6e41,
        /// <summary>IdcData "Data": a scan, its chunks travel in shared memory.</summary>
        Data = 0x61746144
    }

    /// <summary>
    /// Element types of an IdcStart packet; 0 marks an element to skip.
    /// </summary>
    public enum InstrumentDataStart
    {
        /// <summary>"Name": the acquisition header (DataStart.InitString).</summary>
        DataNameList = 0x656d614e,
        /// <summary>"Ldef": the status log description (DataStart.StatusLog).</summary>
        DataLdef = 0x6665644c,
        /// <summary>"Tbas": the trailer description (DataStart.Trailer).</summary>
        DataTbaseNameList = 0x73616254,
        /// <summary>"Filt": the tune data description (DataStart.TuneData).</summary>
        DataFilterList = 0x746c6946
    }
}
