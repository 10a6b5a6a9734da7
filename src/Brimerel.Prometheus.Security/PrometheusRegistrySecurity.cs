using System.Security.AccessControl;
using System.Security.Principal;

namespace Brimerel.Prometheus.Security
{
    /// <summary>
    /// The standard access rules of the product's registry keys: administrators and the system have
    /// full control, users may only read.
    /// </summary>
    public static class PrometheusRegistrySecurity
    {
        /// <summary>
        /// New rules for a key to create.
        /// </summary>
        public static RegistrySecurity Default
        {
            get
            {
                RegistrySecurity security = new RegistrySecurity();
                GrantStandardRights(ref security);
                return security;
            }
        }

        /// <summary>
        /// Replace the rules of users by read access and grant administrators and the system full control.
        /// </summary>
        public static void GrantStandardRights(ref RegistrySecurity rs)
        {
            const InheritanceFlags inherit = InheritanceFlags.ContainerInherit;
            SecurityIdentifier users = DefaultFile.Sid(WellKnownSidType.BuiltinUsersSid);
            rs.PurgeAccessRules(users);
            rs.AddAccessRule(new RegistryAccessRule(users, RegistryRights.ReadKey, inherit, PropagationFlags.None, AccessControlType.Allow));
            rs.AddAccessRule(new RegistryAccessRule(DefaultFile.Sid(WellKnownSidType.BuiltinAdministratorsSid),
                RegistryRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
            rs.AddAccessRule(new RegistryAccessRule(DefaultFile.Sid(WellKnownSidType.LocalSystemSid),
                RegistryRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
        }

        /// <summary>
        /// Make the administrators the owner.
        /// </summary>
        public static void SetOwner(RegistrySecurity rs)
        {
            rs.SetOwner(DefaultFile.Sid(WellKnownSidType.BuiltinAdministratorsSid));
        }
    }
}
