using System;
using System.Globalization;
using System.Threading;

namespace Brimerel.Prometheus.Manager.Ipc
{
    /// <summary>
    /// Announces to the other local processes that an application instance runs: while the object
    /// lives, the named mutex "&lt;scope&gt;\Brimerel.Prometheus.&lt;application&gt;&lt;instance&gt;" exists.
    /// </summary>
    public sealed class LocalCall : IDisposable
    {
        /// <summary>
        /// The applications that announce themselves.
        /// </summary>
        public enum Application
        {
            ServiceHost,
        }

        /// <param name="application">The application</param>
        /// <param name="instance">Its instance number</param>
        /// <param name="scope">The namespace of the name, "Global" (all sessions) when null</param>
        public LocalCall(Application application, int instance, string scope)
        {
            m_mutex = new Mutex(false, (scope ?? "Global") + "\\Brimerel.Prometheus." + application +
                instance.ToString(CultureInfo.InvariantCulture));
        }

        public void Dispose()
        {
            m_mutex.Dispose();
        }

        private readonly Mutex m_mutex;
    }
}
