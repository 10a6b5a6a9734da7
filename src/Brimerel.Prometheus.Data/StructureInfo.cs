namespace Brimerel.Prometheus.Data
{
    /// <summary>
    /// Flags of a control tree node as the instrument sends them; the service passes them on unchanged.
    /// </summary>
    public enum StructureInfo
    {
        None = 0
    }
}
