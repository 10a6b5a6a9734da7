// Stand-in for Xcalibur's configuration editor interface (ExactiveManager); only its type and assembly are used.
namespace Brimerel.Prometheus.Manager.Com
{
    /// <summary>
    /// The class Xcalibur instantiates to configure an instrument (registered as CFGFileName/CFGClassName).
    /// </summary>
    public class JanusConfigEditorInterface
    {
    }
}
