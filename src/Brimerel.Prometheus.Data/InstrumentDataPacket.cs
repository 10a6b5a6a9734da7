namespace Brimerel.Prometheus.Data
{
    /// <summary>
    /// Type of a chunk of an IdcData scan (four ASCII characters read little-endian); 0 is an ignored chunk.
    /// </summary>
    public enum InstrumentDataPacket
    {
        /// <summary>"Data": the spectrum, see ScanInfoParser for its layout.</summary>
        Data = 0x61746144,
        /// <summary>"Ldef": status log description.</summary>
        Ldef = 0x6665644c,
        /// <summary>"Tdef": trailer description.</summary>
        Tdef = 0x66656454,
        /// <summary>"Filt": filter list.</summary>
        FilterList = 0x746c6946,
        /// <summary>"FDef": filter definition.</summary>
        FilterDef = 0x66654446,
        /// <summary>"Traf": traffic (status) log record.</summary>
        TrafficLog = 0x66617254,
        /// <summary>"Tbas": time base list.</summary>
        TbaseList = 0x73616254,
        /// <summary>"TbIt": time base item.</summary>
        TbaseItem = 0x74496254,
        /// <summary>"Shap": spectrum shape.</summary>
        SpectrumShape = 0x70616853
    }
}
