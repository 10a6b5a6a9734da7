using System;
using System.Security.Principal;

namespace Brimerel.Prometheus.Security
{
    /// <summary>
    /// Security identifiers of accounts.
    /// </summary>
    public static class Identifier
    {
        /// <summary>
        /// The SID of an account ("domain\name", ".\name" for a local one).
        /// </summary>
        /// <exception cref="IdentityNotMappedException">The account is unknown.</exception>
        public static SecurityIdentifier Get(string account)
        {
            if (account.StartsWith(".\\", StringComparison.Ordinal))
            {
                account = Environment.MachineName + account.Substring(1);
            }
            return (SecurityIdentifier)new NTAccount(account).Translate(typeof(SecurityIdentifier));
        }
    }
}
