using System.Linq;
using System.Reflection;

namespace Brimerel.Prometheus.Service
{
    /// <summary>
    /// Describes the implementations in use.
    /// </summary>
    internal static class Classes
    {
        /// <summary>
        /// The objects' types with their assemblies, e.g. "Type (Assembly 1.0.0.0), ..."; null as "null".
        /// </summary>
        public static string Names(params object[] objects)
        {
            // No arguments give an empty string. A null array itself throws from Select, unlike a
            // null element.
            return string.Join(", ", objects.Select(o =>
            {
                if (o == null)
                {
                    return "null";
                }
                AssemblyName assembly = o.GetType().Assembly.GetName();
                return o.GetType().FullName + " (" + assembly.Name + " " + assembly.Version + ")";
            }));
        }
    }
}
