// Stand-in for the instrument IO wrapper library (ExactiveIoWrapper): its load check.
using System;
using System.Reflection;

namespace Brimerel.Prometheus.IoWrapper
{
    /// <summary>
    /// Verifies that the IO library and every assembly it depends on can be loaded.
    /// </summary>
    public static class LoadCheck
    {
        /// <summary>
        /// Load the library's dependencies; report the first that fails and end the process with 1.
        /// </summary>
        public static void Execute()
        {
            foreach (AssemblyName name in typeof(LoadCheck).Assembly.GetReferencedAssemblies())
            {
                try
                {
                    Assembly.Load(name);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("The instrument IO library cannot load " + name.FullName + ": " + e.Message);
                    Environment.Exit(1);
                }
            }
        }
    }
}
