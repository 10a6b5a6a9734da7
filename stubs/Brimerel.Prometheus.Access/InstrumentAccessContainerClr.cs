// Stand-in for the instrument access API (ExactiveAccess); only its type and assembly are used.
namespace Brimerel.Prometheus.Access
{
    /// <summary>
    /// The class API clients instantiate (registered as ApiFileName_Clr2_32_V1/ApiClassName_Clr2_32_V1).
    /// </summary>
    public class InstrumentAccessContainerClr
    {
    }
}
