namespace Brimerel.Prometheus.FileIO.StandardPath
{
    /// <summary>
    /// Access to the configured folders of an instrument.
    /// </summary>
    public interface IAccessor
    {
        string LogPath { get; }

        string InstrumentPath { get; }
    }
}
