using System.IO;
using Brimerel.Prometheus.Manager.Com;
using Microsoft.Win32;

namespace Brimerel.Prometheus.Manager.Client
{
    /// <summary>
    /// The folders of the installation.
    /// </summary>
    public static class GlobalPath
    {
        /// <summary>
        /// The folder <paramref name="name"/> (e.g. "bin") of the installation: below the value InstallDir
        /// of the product key, or, without it, below the parent of the folder holding this program.
        /// </summary>
        public static string GetPath(string name)
        {
            string root;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Constants.PrometheusBasePath))
            {
                root = key == null ? null : key.GetValue("InstallDir") as string;
            }
            if (string.IsNullOrEmpty(root))
            {
                root = Path.GetDirectoryName(Path.GetDirectoryName(typeof(GlobalPath).Assembly.Location));
            }
            return Path.Combine(root, name);
        }
    }
}
