using System;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace PrireTro.ProxyService {
    static class Native {
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint processId);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool PeekNamedPipe(SafePipeHandle pipe, IntPtr buffer, uint size, IntPtr read, IntPtr available, IntPtr left);
        [DllImport("shell32.dll")]
        static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid folder, uint flags, IntPtr token, out IntPtr path);

        /// <summary>
        /// One overlapped instance, so the lease timer can peek while the broker reads. With no
        /// security given, LocalSystem and Administrators get full control and signed-in users may
        /// read and write: the helper runs as the user, the service as LocalSystem.
        /// </summary>
        internal static NamedPipeServerStream CreatePipeServer(string name, PipeSecurity security) {
            if (security == null) {
                security = new PipeSecurity();
                security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
                security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
                security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
            }
            return new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 65536, 65536, security);
        }

        /// <summary>
        /// A peek fails with ERROR_BROKEN_PIPE (109) once the client has closed its end.
        /// </summary>
        internal static bool IsDisconnected(NamedPipeServerStream pipe) {
            return !PeekNamedPipe(pipe.SafePipeHandle, IntPtr.Zero, 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) && Marshal.GetLastWin32Error() == 109;
        }

        /// <summary>
        /// The known folder of the user whose token is given, not of the service's own account.
        /// </summary>
        internal static string UserFolder(IntPtr token, Guid folder) {
            IntPtr path;
            int result = SHGetKnownFolderPath(folder, 0, token, out path);
            try { if (result != 0) throw new InvalidOperationException("USER_PROFILE_UNAVAILABLE"); return Marshal.PtrToStringUni(path); }
            finally { Marshal.FreeCoTaskMem(path); }
        }
    }
}
