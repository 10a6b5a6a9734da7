// Stand-in for the maker's licence verification library (ExactiveLicensing): a licence file on disk.
using System;
using System.Collections.Generic;
using System.IO;

namespace Brimerel.Exactive.Licensing.Source
{
    /// <summary>
    /// A licence file on disk. A File is read again when its write time changes; a Device (removable media,
    /// which may be swapped) only after <see cref="Reset"/>, so the medium is not touched on every look.
    /// </summary>
    public sealed class DiskSource : LicenseSource
    {
        private static readonly TimeSpan DeviceCheckInterval = TimeSpan.FromSeconds(10);

        public DiskSource(string fileName)
            : base(IsOnRemovableMedia(fileName) ? LicenseSourceType.Device : LicenseSourceType.File)
        {
            m_filename = fileName;
        }

        /// <summary>
        /// The full name of the file.
        /// </summary>
        public string Filename
        {
            get { return m_filename; }
        }

        /// <summary>
        /// Time left until the file should be read again; zero or less means now.
        /// </summary>
        public TimeSpan GetNextCheckTime(DateTime now)
        {
            return m_readTime + DeviceCheckInterval - now;
        }

        /// <summary>
        /// Forget what was read, so the next look reads the file again.
        /// </summary>
        public void Reset()
        {
            m_read = false;
        }

        /// <summary>
        /// Whether the file must be read (again): never read, reset, or a File written since.
        /// </summary>
        internal bool IsStale
        {
            get { return !m_read || (Type == LicenseSourceType.File && GetStamp() != m_stamp); }
        }

        /// <summary>
        /// The lines of the file; none when it does not exist or cannot be read.
        /// </summary>
        internal string[] ReadLines()
        {
            m_read = true;
            m_readTime = DateTime.Now;
            m_stamp = GetStamp();
            try
            {
                return File.Exists(m_filename) ? File.ReadAllLines(m_filename) : new string[0];
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return new string[0];
            }
        }

        /// <summary>
        /// Replace the file's content by the lines, creating the file if needed.
        /// </summary>
        internal void WriteLines(IEnumerable<string> lines)
        {
            File.WriteAllLines(m_filename, lines);
            m_stamp = GetStamp();
        }

        private DateTime GetStamp()
        {
            try
            {
                return File.GetLastWriteTimeUtc(m_filename);
            }
            catch (Exception)
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// True when the drive holding the file (the longest matching drive root) is removable.
        /// </summary>
        private static bool IsOnRemovableMedia(string fileName)
        {
            try
            {
                string path = Path.GetFullPath(fileName);
                DriveInfo found = null;
                int foundLength = 0;
                foreach (DriveInfo drive in DriveInfo.GetDrives())
                {
                    string root = drive.RootDirectory.FullName.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    if (root.Length > foundLength && path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    {
                        found = drive;
                        foundLength = root.Length;
                    }
                }
                return found != null && found.DriveType == DriveType.Removable;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private readonly string m_filename;
        private bool m_read;
        private DateTime m_readTime;
        private DateTime m_stamp;
    }
}
