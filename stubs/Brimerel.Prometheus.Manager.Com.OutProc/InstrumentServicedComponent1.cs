// Stand-in for the out-of-process Xcalibur driver (ExactiveManagerOutproc); only its type and its assembly's ApplicationID are used.
using System.EnterpriseServices;

[assembly: ApplicationID("6d3c2b1e-4f5a-4e7b-9c8d-0a1b2c3d4e5f")]

namespace Brimerel.Prometheus.Manager.Com.OutProc
{
    /// <summary>
    /// The COM+ component of instrument 1; its assembly's ApplicationID is written as the AppID of out-of-process entries.
    /// </summary>
    public class InstrumentServicedComponent1
    {
    }
}
