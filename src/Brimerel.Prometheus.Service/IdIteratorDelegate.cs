namespace Brimerel.Prometheus.Service
{
    /// <summary>
    /// Called by <see cref="IdPool"/> for each id.
    /// </summary>
    public delegate void IdIteratorDelegate(ushort id);
}
