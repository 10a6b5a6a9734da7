/*
 * Queries and toggles one privilege of the current process's token through advapi32. Both methods
 * open the process token, translate the privilege name into a LUID, then either test it with
 * PrivilegeCheck or change it with AdjustTokenPrivileges, closing the token in every case. A
 * missing DLL or entry point becomes a false result. The private structs mirror the native
 * one-entry privilege set and token privileges layouts.
 */
using System;
using System.Runtime.InteropServices;

namespace Brimerel.Prometheus.Security
{
    /// <summary>
    /// Privileges (e.g. "SeCreateGlobalPrivilege") of the process token. Where the system has no
    /// token privileges (advapi32 missing), queries and changes fail.
    /// </summary>
    public static class PrivilegeCheck
    {
        /// <summary>
        /// Whether the privilege is enabled; returns whether the query succeeded.
        /// </summary>
        public static bool HasPrivilege(string privilegeName, out bool hasPrivilege)
        {
            // Assigned first so every false return leaves it false, including a failed name
            // lookup.
            hasPrivilege = false;
            try
            {
                IntPtr token;
                if (!OpenProcessToken(GetCurrentProcess(), TokenQuery, out token))
                {
                    return false;
                }
                try
                {
                    // With a single entry and the all-necessary flag, the check is true exactly
                    // when that one privilege is enabled.
                    PrivilegeSet set = new PrivilegeSet { Count = 1, Control = PrivilegeSetAllNecessary };
                    // The && skips the check when the privilege name is unknown.
                    return LookupPrivilegeValue(null, privilegeName, out set.Privilege.Luid) &&
                        CheckPrivilege(token, ref set, out hasPrivilege);
                }
                finally
                {
                    CloseHandle(token);
                }
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                // Only a missing DLL or entry point is turned into false; other exceptions
                // propagate.
                return false;
            }
        }

        /// <summary>
        /// Enable or disable a privilege the token holds; whether that succeeded.
        /// </summary>
        public static bool SetPrivilege(string privilegeName, bool enable)
        {
            try
            {
                IntPtr token;
                if (!OpenProcessToken(GetCurrentProcess(), TokenAdjustPrivileges | TokenQuery, out token))
                {
                    return false;
                }
                try
                {
                    TokenPrivileges privileges = new TokenPrivileges { Count = 1 };
                    // Attributes of 0 disable the privilege.
                    privileges.Privilege.Attributes = enable ? SePrivilegeEnabled : 0;
                    // AdjustTokenPrivileges succeeds even when the token does not hold the
                    // privilege and reports that only through the last error, so success also
                    // needs that error to be zero; SetLastError on the import makes it readable.
                    return LookupPrivilegeValue(null, privilegeName, out privileges.Privilege.Luid) &&
                        AdjustTokenPrivileges(token, false, ref privileges, 0, IntPtr.Zero, IntPtr.Zero) &&
                        Marshal.GetLastWin32Error() == 0;
                }
                finally
                {
                    CloseHandle(token);
                }
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                return false;
            }
        }

        /// <summary>
        /// Pack = 4 places the 64-bit LUID on a 4-byte boundary, e.g. at offset 4 in
        /// TokenPrivileges right after Count, matching the native layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct LuidAndAttributes
        {
            public long Luid;
            public uint Attributes;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct PrivilegeSet
        {
            public uint Count;
            public uint Control;
            public LuidAndAttributes Privilege;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct TokenPrivileges
        {
            public uint Count;
            public LuidAndAttributes Privilege;
        }

        /// <summary>
        /// Windows' TOKEN_ADJUST_PRIVILEGES, TOKEN_QUERY, SE_PRIVILEGE_ENABLED and
        /// PRIVILEGE_SET_ALL_NECESSARY values.
        /// </summary>
        private const uint TokenAdjustPrivileges = 0x20;
        private const uint TokenQuery = 0x8;
        private const uint SePrivilegeEnabled = 0x2;
        private const uint PrivilegeSetAllNecessary = 1;

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LookupPrivilegeValue(string systemName, string name, out long luid);

        /// <summary>
        /// Renamed because a member may not share the name of its enclosing class.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, EntryPoint = "PrivilegeCheck")]
        private static extern bool CheckPrivilege(IntPtr token, ref PrivilegeSet privileges, out bool result);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TokenPrivileges newState,
            uint bufferLength, IntPtr previousState, IntPtr returnLength);
    }
}
