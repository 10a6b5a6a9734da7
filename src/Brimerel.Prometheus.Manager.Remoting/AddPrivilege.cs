/*
 * A serializable instrument command that carries a privilege string and a temporary flag; the
 * instrument id goes to the base class, and both values are fixed at construction and only read
 * back.
 */
using System;

namespace Brimerel.Prometheus.Manager.Remoting
{
    /// <summary>
    /// Hand a licence string to the privilege manager of the instrument.
    /// </summary>
    [Serializable]
    public class AddPrivilege : ServicedInstrumentCommand
    {
        public AddPrivilege(int id, string privilege, bool temporary)
            : base(id)
        {
            m_privilege = privilege;
            m_temporary = temporary;
        }

        public string Privilege
        {
            get { return m_privilege; }
        }

        public bool Temporary
        {
            get { return m_temporary; }
        }

        private readonly string m_privilege;
        private readonly bool m_temporary;
    }
}
