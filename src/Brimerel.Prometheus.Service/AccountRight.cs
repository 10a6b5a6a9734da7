using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Brimerel.Prometheus.Service
{
    /// <summary>
    /// Grants LSA account rights to a SID. The SE_* constants are right names that callers pass as
    /// the privilege strings.
    /// </summary>
    internal static class AccountRight
    {
        internal const string SE_SERVICE_LOGON_RIGHT = "SeServiceLogonRight";
        internal const string SE_DENY_INTERACTIVE_LOGON_RIGHT = "SeDenyInteractiveLogonRight";
        internal const string SE_DENY_NETWORK_LOGON_RIGHT = "SeDenyNetworkLogonRight";
        internal const string SE_DENY_BATCH_LOGON_RIGHT = "SeDenyBatchLogonRight";
        internal const string SE_DENY_REMOTE_INTERACTIVE_LOGON_RIGHT = "SeDenyRemoteInteractiveLogonRight";

        // ObjectAttributes is
        // uint  Length
        // IntPtr RootDirectory
        // string ObjectName
        // uint Attributes
        // IntPtr SecurityDescriptor
        // IntPtr SecurityQualityOfService
        // this is better than unsafe code as pointer math doesn't 
        // have to be used to access the elements.
        // LSA_UNICODE_STRING is
        // UInt16 Length;
        // UInt16 MaximumLength;
        // pWChar Buffer;
        [StructLayout(LayoutKind.Sequential)]
        private struct LSA_OBJECT_ATTRIBUTES
        {
            public uint Length;
            public IntPtr RootHandle;
            public IntPtr ObjectName;
            public uint Attributes;
            public IntPtr SecurityDescriptor;
            public IntPtr SecurityQualityOfService;
        }

        // Unicode string
        [StructLayout(LayoutKind.Sequential)]
        private struct LSA_UNICODE_STRING
        {
            /// <summary>
            /// Both lengths are byte counts, not character counts.
            /// </summary>
            public UInt16 Length;
            public UInt16 MaximumLength;
            public IntPtr Buffer;
        }


        // OpenPolicy:
        // Takes     - SystemName          - Target system, null for local
        //           - ObjectAttributes    - needs to be init with length
        //                                   and Attributes = 0 at minimum
        //           - DesiredAccess       - the requested access rights
        //           - PolicyHandle        - We don't really need it since we just need 
        //                                   to close it on exit, return was success
        //                                   We'll need to pass it to close the policy
        // rets      - 0 on success, NTSTATUS error code (All nonzero) on failure
        [DllImport("advapi32.dll")]
        static extern uint LsaOpenPolicy(ref LSA_UNICODE_STRING SystemName,
            ref LSA_OBJECT_ATTRIBUTES ObjectAttributes,
            uint DesiredAccess, out IntPtr PolicyHandle
            );

        [DllImport("advapi32.dll")]
        static extern uint LsaClose(IntPtr PolicyHandle
            );


        [DllImport("advapi32.dll", SetLastError = true)]
        static extern uint LsaAddAccountRights(
            IntPtr PolicyHandle,            // An open policy handle.
            IntPtr AccountSid,              // The target SID.
            LSA_UNICODE_STRING[] UserRights, // The rights.
            uint CountOfRights              // Number of rights.
            );

       
        /// <summary>
        /// Assigns the privileges.
        /// mostly from http://www.pinvoke.net/default.aspx/advapi32/LsaClose.html
        /// </summary>
        /// <param name="sid">The sid.</param>
        /// <param name="privileges">The privileges.</param>
        internal static void SetPrivileges(byte[] sid, string[] privileges)
        {
            // Marshal the sid
            GCHandle gchsid;
            // The SID is pinned so its address stays fixed for every native call. The finally
            // block frees the pin even if one right throws.
            gchsid = GCHandle.Alloc(sid, GCHandleType.Pinned);

            try
            {
                // Each right opens and closes its own policy handle. An empty array adds nothing.
                foreach (string s in privileges)
                    SetPrivilege(gchsid.AddrOfPinnedObject(), s);
            }
            finally
            {
                gchsid.Free();
            }
        }

        internal static void SetPrivilege(IntPtr sid, string privilege)
        {
            LSA_UNICODE_STRING sysname;
            sysname = new LSA_UNICODE_STRING();
            LSA_OBJECT_ATTRIBUTES objattr;
            objattr = new LSA_OBJECT_ATTRIBUTES();
            // Computed rather than fixed because the IntPtr fields make the size differ between
            // 32-bit and 64-bit processes.
            objattr.Length = (uint)Marshal.SizeOf(typeof(LSA_OBJECT_ATTRIBUTES));
            uint flags = 0xC0000000;
            IntPtr hpolicy = IntPtr.Zero;

            // A nonzero NTSTATUS means the open failed. The right is then not added, and the
            // caller gets no signal.
            if (LsaOpenPolicy(ref sysname, ref objattr, flags, out hpolicy) == 0)
            {
                try
                {
                    LSA_UNICODE_STRING[] rights = new LSA_UNICODE_STRING[1];
                    // Init the space
                    rights[0] = new LSA_UNICODE_STRING();
                    // Make the unicode string
                    rights[0].Buffer = Marshal.StringToHGlobalUni(privilege);

                    // Ignore the null terminator
                    rights[0].Length = (UInt16)(privilege.Length * UnicodeEncoding.CharSize);
                    // Let memset add the trailing space if it wants. Lets us know it doesn't matter.
                    rights[0].MaximumLength = (UInt16)(rights[0].Length + UnicodeEncoding.CharSize); 

                    // The count must match the array length, which is one right per call here.
                    LsaAddAccountRights(hpolicy, sid, rights, 1); 
                }
                finally
                {
                    // In finally so the policy handle is closed even when adding the right throws.
                    LsaClose(hpolicy);
                }
               

            }
        }
    }
}
