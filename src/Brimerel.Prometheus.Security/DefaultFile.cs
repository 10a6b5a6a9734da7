using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Brimerel.Prometheus.Security
{
    /// <summary>
    /// The standard access rules of the service's folders and files, and its common data folder.
    /// Administrators and the system have full control, users may read.
    /// </summary>
    public static class DefaultFile
    {
        /// <summary>
        /// Rules for a folder, inherited by what it holds; whoever creates something in it owns it fully.
        /// </summary>
        public static DirectorySecurity FolderSecurity
        {
            get
            {
                const InheritanceFlags all = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
                DirectorySecurity security = new DirectorySecurity();
                security.AddAccessRule(new FileSystemAccessRule(Sid(WellKnownSidType.BuiltinAdministratorsSid),
                    FileSystemRights.FullControl, all, PropagationFlags.None, AccessControlType.Allow));
                security.AddAccessRule(new FileSystemAccessRule(Sid(WellKnownSidType.LocalSystemSid),
                    FileSystemRights.FullControl, all, PropagationFlags.None, AccessControlType.Allow));
                security.AddAccessRule(new FileSystemAccessRule(Sid(WellKnownSidType.CreatorOwnerSid),
                    FileSystemRights.FullControl, all, PropagationFlags.InheritOnly, AccessControlType.Allow));
                security.AddAccessRule(new FileSystemAccessRule(Sid(WellKnownSidType.BuiltinUsersSid),
                    FileSystemRights.ReadAndExecute, all, PropagationFlags.None, AccessControlType.Allow));
                return security;
            }
        }

        /// <summary>
        /// Rules for a file.
        /// </summary>
        public static FileSecurity SafeSecurity
        {
            get
            {
                FileSecurity security = new FileSecurity();
                security.AddAccessRule(new FileSystemAccessRule(Sid(WellKnownSidType.BuiltinAdministratorsSid),
                    FileSystemRights.FullControl, AccessControlType.Allow));
                security.AddAccessRule(new FileSystemAccessRule(Sid(WellKnownSidType.LocalSystemSid),
                    FileSystemRights.FullControl, AccessControlType.Allow));
                security.AddAccessRule(new FileSystemAccessRule(Sid(WellKnownSidType.BuiltinUsersSid),
                    FileSystemRights.Read, AccessControlType.Allow));
                return security;
            }
        }

        /// <summary>
        /// The folder for data of the service that has no configured place (e.g. logs).
        /// </summary>
        public static string CommonPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Brimerel", "Prometheus"); }
        }

        internal static SecurityIdentifier Sid(WellKnownSidType type)
        {
            return new SecurityIdentifier(type, null);
        }
    }
}
