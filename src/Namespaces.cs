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

namespace Brimerel.Prometheus.Manager.Remoting
{
}
