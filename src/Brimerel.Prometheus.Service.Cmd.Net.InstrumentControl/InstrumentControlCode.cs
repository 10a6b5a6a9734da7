namespace Brimerel.Prometheus.Service.Cmd.Net.InstrumentControl
{
    /// <summary>
    /// Codes of the packets the instrument sends on the control port, four ASCII characters read
    /// little-endian. The codes the service sends ("Subs", "UnSu", "ConG", "ConE") are written by ControlServer.
    /// </summary>
    public enum InstrumentControlCode
    {
        /// <summary>IccInit "Init": version and instrument name.</summary>
        IccInit = 0x74696e49,
        /// <summary>IccStructure "Stru": nodes of the control tree.</summary>
        IccStructure = 0x75727453,
        /// <summary>IccView "View": values of watched nodes.</summary>
        IccView = 0x77656956,
        /// <summary>IccShowContextMenu "ConS": the context menu of a node.</summary>
        IccShowContextMenu = 0x536e6f43
    }
}
