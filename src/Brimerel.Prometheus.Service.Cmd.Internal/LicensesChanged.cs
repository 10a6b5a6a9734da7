using System;
using Brimerel.Exactive.Licensing;
using Brimerel.Prometheus.Cmd;
using Brimerel.Prometheus.Service.Core;

namespace Brimerel.Prometheus.Service.Cmd.Internal
{
    /// <summary>
    /// The privilege manager of a core server found other licences; the server adopts them.
    /// </summary>
    internal class LicensesChanged : ServiceCommand
    {
        public LicensesChanged(Server server, LicenseDescriptionDictionary licenses, bool instrumentKnown)
            : base(server)
        {
            m_licenses = licenses;
            m_instrumentKnown = instrumentKnown;
        }

        /// <summary>
        /// Register an event handler, which is fired when a LicensesChanged command is fired.
        /// </summary>
        public static event LicensesChangedEventHandler Handler
        {
            add { m_handler += value; }
            remove { m_handler -= value; }
        }

        public override void Fire()
        {
            DebugFire();
            LicensesChangedEventHandler handler = m_handler;
            if (handler != null)
            {
                handler(this, new LicensesChangedEventArgs(this));
            }
        }

        public override void Revealed()
        {
        }

        public override string DebugDescription
        {
            get
            {
                return GetType().Name + "[" + Id + ", " + m_licenses.Count + " licences for " +
                    (m_instrumentKnown ? "the instrument" : "an unknown instrument") + "]";
            }
        }

        /// <summary>
        /// The licences now in force.
        /// </summary>
        public LicenseDescriptionDictionary Licenses
        {
            get { return m_licenses; }
        }

        private static event LicensesChangedEventHandler m_handler;
        private readonly LicenseDescriptionDictionary m_licenses;
        private readonly bool m_instrumentKnown;
    }

    /// <summary>
    /// Event arguments transferred by a LicensesChanged event handler
    /// </summary>
    internal class LicensesChangedEventArgs : EventArgs
    {
        public LicensesChangedEventArgs(LicensesChanged command)
        {
            m_command = command;
        }

        public LicensesChanged Command
        {
            get { return m_command; }
        }

        private readonly LicensesChanged m_command;
    }

    /// <summary>
    /// Represents the method that handles LicensesChanged events.
    /// </summary>
    internal delegate void LicensesChangedEventHandler(object sender, LicensesChangedEventArgs e);
}
