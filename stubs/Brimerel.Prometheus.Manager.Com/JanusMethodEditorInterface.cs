// Stand-in for Xcalibur's method editor interface (ExactiveManager); only its type and assembly are used.
namespace Brimerel.Prometheus.Manager.Com
{
    /// <summary>
    /// The class Xcalibur instantiates to edit an instrument method (registered as MEFileName/MEClassName).
    /// </summary>
    public class JanusMethodEditorInterface
    {
    }
}
