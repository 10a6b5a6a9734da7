using System;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using Brimerel.Prometheus.Manager.Com;
using Microsoft.Win32;

namespace Brimerel.Prometheus.Security
{
    /// <summary>
    /// The account the service runs under: the value ServiceAccount of the product key, a local
    /// user "ExactiveUser" by default, or one of LocalService, NetworkService and LocalSystem.
    /// </summary>
    public static class AccountName
    {
        /// <summary>
        /// The account's name without domain.
        /// </summary>
        public static string ExactiveSam
        {
            get
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Constants.PrometheusBasePath))
                {
                    string name = key == null ? null : key.GetValue("ServiceAccount") as string;
                    return string.IsNullOrEmpty(name) ? "ExactiveUser" : name;
                }
            }
        }

        /// <summary>
        /// The account's name as the service installer takes it: ".\name" for a local user,
        /// "NT AUTHORITY\name" for a service account.
        /// </summary>
        public static string Exactive
        {
            get
            {
                string name = ExactiveSam;
                switch (GetAccountType(name))
                {
                    case ServiceAccount.User:
                        return ".\\" + name;
                    case ServiceAccount.LocalSystem:
                        return "NT AUTHORITY\\SYSTEM";
                    default:
                        return "NT AUTHORITY\\" + name;
                }
            }
        }

        /// <summary>
        /// The password of the local user: made at random on first use and kept, encrypted for this
        /// machine, in a key of its own that only administrators and the system may read (the product
        /// key is readable by all users, and every process on the machine can decrypt it).
        /// </summary>
        public static string ExactivePassword
        {
            get
            {
                RegistrySecurity security = new RegistrySecurity();
                security.SetAccessRuleProtection(true, false);
                security.AddAccessRule(new RegistryAccessRule(DefaultFile.Sid(WellKnownSidType.BuiltinAdministratorsSid), RegistryRights.FullControl, AccessControlType.Allow));
                security.AddAccessRule(new RegistryAccessRule(DefaultFile.Sid(WellKnownSidType.LocalSystemSid), RegistryRights.FullControl, AccessControlType.Allow));
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SecretPath, RegistryKeyPermissionCheck.ReadWriteSubTree, security))
                {
                    byte[] secret = key.GetValue("ServiceAccountSecret") as byte[];
                    if (secret == null)
                    {
                        byte[] random = new byte[18];
                        using (RandomNumberGenerator generator = RandomNumberGenerator.Create())
                        {
                            generator.GetBytes(random);
                        }
                        secret = ProtectedData.Protect(random, null, DataProtectionScope.LocalMachine);
                        key.SetValue("ServiceAccountSecret", secret, RegistryValueKind.Binary);
                    }
                    // The prefix meets the complexity rules whatever the random part holds.
                    return "Ex1!" + Convert.ToBase64String(ProtectedData.Unprotect(secret, null, DataProtectionScope.LocalMachine));
                }
            }
        }

        /// <summary>
        /// The kind of an account, by its name with or without domain.
        /// </summary>
        public static ServiceAccount GetAccountType(string account)
        {
            string name = account.Substring(account.LastIndexOf('\\') + 1);
            if (name.Equals("LocalService", StringComparison.OrdinalIgnoreCase))
            {
                return ServiceAccount.LocalService;
            }
            if (name.Equals("NetworkService", StringComparison.OrdinalIgnoreCase))
            {
                return ServiceAccount.NetworkService;
            }
            if (name.Equals("LocalSystem", StringComparison.OrdinalIgnoreCase) || name.Equals("SYSTEM", StringComparison.OrdinalIgnoreCase))
            {
                return ServiceAccount.LocalSystem;
            }
            return ServiceAccount.User;
        }

        /// <summary>
        /// The key of the password, outside the product key whose rules the security check resets to let users read.
        /// </summary>
        private const string SecretPath = @"SOFTWARE\Brimerel\ExactiveServiceAccount";
    }
}
