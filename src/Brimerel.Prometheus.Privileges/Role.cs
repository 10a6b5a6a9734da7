namespace Brimerel.Prometheus.Privileges
{
    /// <summary>
    /// The user roles the instrument knows; each is a privilege the service permits through the instrument's
    /// "Permit" command, with the seconds a licence grants it (0 when none does).
    /// </summary>
    public static class Role
    {
        /// <summary>
        /// No role, and the roles a licence may grant.
        /// </summary>
        public enum Set
        {
            /// <summary>No role.</summary>
            None,
            /// <summary>No role either; never permitted.</summary>
            NoneWithMask,
            /// <summary>Tuning and calibrating the instrument.</summary>
            Tune,
            /// <summary>Service engineer.</summary>
            Service,
            /// <summary>Factory set-up.</summary>
            Factory
        }

        /// <summary>
        /// The name of a role in licences and in the instrument's "Permit" command.
        /// </summary>
        public static string GetMachineNameOf(Set role)
        {
            return role.ToString();
        }
    }
}
