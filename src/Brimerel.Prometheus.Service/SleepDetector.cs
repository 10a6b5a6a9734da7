using System;
using System.ServiceProcess;

namespace Brimerel.Prometheus.Service
{
    /// <summary>
    /// Turns the power events the service receives into state changes: each event that differs
    /// from the last one raises <see cref="StateChanged"/> once.
    /// </summary>
    internal sealed class SleepDetector : IDisposable
    {
        /// <summary>
        /// The new power state.
        /// </summary>
        public sealed class PowerBroadcastStatusEventArgs : EventArgs
        {
            public PowerBroadcastStatusEventArgs(PowerBroadcastStatus value)
            {
                Value = value;
            }

            public PowerBroadcastStatus Value { get; private set; }
        }

        public event EventHandler<PowerBroadcastStatusEventArgs> StateChanged;

        /// <summary>
        /// A power event as the service received it.
        /// </summary>
        public void StateChangeByService(PowerBroadcastStatus status)
        {
            lock (m_lock)
            {
                if (m_disposed || status == m_state)
                {
                    return;
                }
                m_state = status;
            }
            EventHandler<PowerBroadcastStatusEventArgs> handler = StateChanged;
            if (handler != null)
            {
                handler(this, new PowerBroadcastStatusEventArgs(status));
            }
        }

        public void Dispose()
        {
            lock (m_lock)
            {
                m_disposed = true;
            }
        }

        private readonly object m_lock = new object();
        private PowerBroadcastStatus? m_state;
        private bool m_disposed;
    }
}
