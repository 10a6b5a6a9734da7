// Namespaces that only `using` lines name; nothing in them is used.

namespace Brimerel.Prometheus.Cmd.Control
{
}

namespace Brimerel.Prometheus.Layout
{
}

namespace Brimerel.Prometheus.Service.Cmd.Net.Base
{
}

namespace Brimerel.Prometheus.Cmd.Acquisition.Prepare
{
}

namespace Brimerel.Prometheus.Cmd.Acquisition.ZeroNoise
{
}

namespace Brimerel.Prometheus.Cmd.Net.InstrumentRegistry
{
}

namespace Brimerel.Prometheus.Cmd.Net.RemoteRegistry
{
}

namespace Brimerel.Prometheus.Com.LibDC
{
}

namespace Brimerel.Prometheus.Device
{
}

namespace Brimerel.Prometheus.Device.BreakpointScans
{
}

namespace Brimerel.Prometheus.Device.FileTransfer
{
}

namespace Brimerel.Prometheus.Device.QueryTableEntries
{
}

namespace Brimerel.Prometheus.Exactive.Structure
{
}

namespace Brimerel.Prometheus.IO.ZeroNoise
{
}

namespace Brimerel.Prometheus.Licensing
{
}

namespace Brimerel.Prometheus.Manager.Licensing
{
}

namespace Brimerel.Prometheus.Service.Database
{
}

namespace Brimerel.Prometheus.Studio.Business
{
}

namespace Brimerel.Prometheus.Studio.External.Swift.Zip
{
}

namespace Brimerel.Prometheus.Cmd.Net.InstrumentRequest
{
}
