using System;
using System.Collections.Generic;
using System.IO;

namespace Brimerel.Prometheus.Privileges
{
    /// <summary>
    /// Well-known places for licence files.
    /// </summary>
    public static class StandardPlaces
    {
        /// <summary>
        /// The folders looked into for licence files: the machine's common application data folder
        /// (Exactive\Licenses) and the service's own folder.
        /// </summary>
        public static IEnumerable<string> LicenseFiles
        {
            get
            {
                yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Exactive", "Licenses");
                yield return AppDomain.CurrentDomain.BaseDirectory;
            }
        }
    }
}
