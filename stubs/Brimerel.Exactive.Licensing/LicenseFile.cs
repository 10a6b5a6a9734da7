// Stand-in for the maker's licence verification library (ExactiveLicensing): a licence file, one string a line.
using System;
using System.Collections.Generic;
using System.Linq;
using Brimerel.Exactive.Licensing.Source;

namespace Brimerel.Exactive.Licensing
{
    /// <summary>
    /// Licence strings, one a line: a file on disk, or lines held in memory only.
    /// </summary>
    public sealed class LicenseFile : LicenseBunch
    {
        /// <summary>
        /// The licences of a file; a missing or unreadable file holds none.
        /// </summary>
        public LicenseFile(string fileName)
            : base(new DiskSource(fileName))
        {
        }

        /// <summary>
        /// Licences held in memory only (volatile).
        /// </summary>
        public LicenseFile(string[] lines)
            : base(new LicenseSource(LicenseSourceType.Memory))
        {
            m_sets = Parse(lines);
        }

        /// <summary>
        /// The licence sets of the lines that are licence strings; the file is read again when it changed.
        /// </summary>
        public override IEnumerable<LicenseSet> Licenses
        {
            get { return Current.ToArray(); }
        }

        /// <summary>
        /// Add a set; a file keeps it once <see cref="Write"/> is called.
        /// </summary>
        public void Add(LicenseSet set)
        {
            Current.Add(set);
        }

        /// <summary>
        /// Write the licence strings to the file, creating it if needed.
        /// </summary>
        public void Write()
        {
            DiskSource disk = Source as DiskSource;
            if (disk == null)
                throw new InvalidOperationException("Licences held in memory have no file.");
            disk.WriteLines(Current.Select(set => set.LicenseString));
        }

        /// <summary>
        /// The sets held now, after reading the file again if it changed.
        /// </summary>
        private List<LicenseSet> Current
        {
            get
            {
                DiskSource disk = Source as DiskSource;
                if (disk != null && disk.IsStale)
                    m_sets = Parse(disk.ReadLines());
                return m_sets;
            }
        }

        private List<LicenseSet> Parse(IEnumerable<string> lines)
        {
            return lines.Select(line => LicenseSet.CreateFrom(line.Trim(), Source)).Where(set => set != null).ToList();
        }

        private List<LicenseSet> m_sets;
    }
}
