using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Brimerel.Prometheus.Manager.Client.OfflineConfiguration
{
    /// <summary>
    /// The static configuration of every instrument, kept so that clients can work without the
    /// instrument: the configuration files (*.cfg) at the top of its instrument directory, by file
    /// name. The file system is first read <see cref="LingerBeforeFileSystemInitialization"/> after
    /// construction, then every two seconds; <see cref="ValuesChanged"/> tells of new contents.
    /// </summary>
    public sealed class InstrumentStaticConfiguration : IDisposable
    {
        public InstrumentStaticConfiguration()
        {
            m_fileSystemReady = LingerBeforeFileSystemInitialization <= TimeSpan.Zero;
            m_timer = new Timer(Poll, null, LingerBeforeFileSystemInitialization, TimeSpan.FromSeconds(2));
        }

        /// <summary>
        /// How long a new configuration waits before it reads the file system (e.g. drives still
        /// coming up after boot).
        /// </summary>
        public static TimeSpan LingerBeforeFileSystemInitialization { get; set; }

        /// <summary>
        /// Raised, on any thread, when an instrument's configuration files changed.
        /// </summary>
        public event EventHandler ValuesChanged;

        /// <summary>
        /// Add or update an instrument: its configuration is read from its instrument path.
        /// </summary>
        public void ReplaceInstrument(IIdInstrumentSettings settings)
        {
            bool changed;
            lock (m_lock)
            {
                m_paths[settings.ServerId] = settings.InstrumentPath;
                changed = m_fileSystemReady && Load(settings.ServerId);
            }
            if (changed)
            {
                OnValuesChanged();
            }
        }

        /// <summary>
        /// Forget an instrument.
        /// </summary>
        public void DeleteInstrument(int registryId)
        {
            lock (m_lock)
            {
                m_paths.Remove(registryId);
                m_values.Remove(registryId);
            }
        }

        /// <summary>
        /// The configuration files of an instrument: their contents by file name, sorted.
        /// </summary>
        internal SortedDictionary<string, string> GetValues(int registryId)
        {
            lock (m_lock)
            {
                SortedDictionary<string, string> values;
                return new SortedDictionary<string, string>(
                    m_values.TryGetValue(registryId, out values) ? values : new SortedDictionary<string, string>(),
                    StringComparer.Ordinal);
            }
        }

        public void Dispose()
        {
            lock (m_lock)
            {
                m_timer.Dispose();
                m_disposed = true;
                m_paths.Clear();
                m_values.Clear();
            }
        }

        private void Poll(object state)
        {
            bool changed = false;
            lock (m_lock)
            {
                if (m_disposed)
                {
                    return;
                }
                m_fileSystemReady = true;
                foreach (int id in m_paths.Keys.ToList())
                {
                    changed |= Load(id);
                }
            }
            if (changed)
            {
                OnValuesChanged();
            }
        }

        /// <summary>
        /// Read an instrument's configuration files; whether they differ from before (none read
        /// before counts as empty). A directory that cannot be read now keeps the values it had.
        /// </summary>
        private bool Load(int id)
        {
            SortedDictionary<string, string> values = new SortedDictionary<string, string>(StringComparer.Ordinal);
            string path = m_paths[id];
            try
            {
                if (!string.IsNullOrEmpty(path) && Directory.Exists(path))
                {
                    foreach (string file in Directory.GetFiles(path, "*.cfg"))
                    {
                        values[Path.GetFileName(file)] = File.ReadAllText(file);
                    }
                }
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            SortedDictionary<string, string> old;
            if (m_values.TryGetValue(id, out old) ? old.SequenceEqual(values) : values.Count == 0)
            {
                return false;
            }
            m_values[id] = values;
            return true;
        }

        private void OnValuesChanged()
        {
            EventHandler handler = ValuesChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private readonly object m_lock = new object();
        private readonly Timer m_timer;
        private readonly Dictionary<int, string> m_paths = new Dictionary<int, string>();
        private readonly Dictionary<int, SortedDictionary<string, string>> m_values = new Dictionary<int, SortedDictionary<string, string>>();
        private bool m_fileSystemReady;
        private bool m_disposed;
    }
}
