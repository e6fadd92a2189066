using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;
using static ZenveVia.Common.Tools.PlatformInvoke.Kernel32;

namespace ZenveVia.Common.Tools
{
    /// <summary>
    /// Thrown when no user is logged on at the console, so there is no token to act with.
    /// </summary>
    public class EmptyTokenException : Exception
    {
        public EmptyTokenException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Acts as the user logged on at the active console session, from a service running as
    /// SYSTEM: impersonation, the user's environment, and starting processes on the user's desktop.
    /// </summary>
    public static class Impersonation
    {
        private const uint TOKEN_ALL_ACCESS = 0xF01FF;
        private const int SecurityImpersonation = 2;
        private const int TokenPrimary = 1;
        /// <summary>
        /// Needed with a block from CreateEnvironmentBlock, which builds a Unicode block.
        /// </summary>
        private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;

        /// <summary>
        /// Field order and types follow the native Unicode STARTUPINFOW, and cb must hold this
        /// struct's marshalled size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess, hThread;
            public int dwProcessId, dwThreadId;
        }

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr existingToken, uint desiredAccess, IntPtr tokenAttributes, int impersonationLevel, int tokenType, out IntPtr newToken);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(IntPtr token, string applicationName, StringBuilder commandLine, IntPtr processAttributes, IntPtr threadAttributes,
            bool inheritHandles, uint creationFlags, IntPtr environment, string currentDirectory, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool DestroyEnvironmentBlock(IntPtr environment);

        [DllImport("userenv.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool ExpandEnvironmentStringsForUser(IntPtr token, string src, StringBuilder dest, int size);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// The primary token of the console user. With throwOnEmpty false an invalid handle comes
        /// back when nobody is logged on; otherwise (true or null) EmptyTokenException is thrown.
        /// </summary>
        public static SafeHandle GetCurrentUserToken(bool? throwOnEmpty)
        {
            var userToken = IntPtr.Zero;
            try
            {
                // WTSQueryUserToken succeeds only for a caller running as LocalSystem. The queried
                // token is duplicated as a primary token with full access, and only the duplicate
                // leaves this method.
                if (WTSQueryUserToken(WTSGetActiveConsoleSessionId(), out userToken)
                    && DuplicateTokenEx(userToken, TOKEN_ALL_ACCESS, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out var primaryToken))
                {
                    return new SafeAccessTokenHandle(primaryToken);
                }
            }
            finally
            {
                // The queried token is closed on every path, including the successful return. The
                // caller owns and disposes the duplicate.
                if (userToken != IntPtr.Zero)
                    CloseHandle(userToken);
            }

            if (throwOnEmpty ?? true)
                throw new EmptyTokenException($"No user token for the console session (error {Marshal.GetLastWin32Error()})");
            return SafeAccessTokenHandle.InvalidHandle;
        }

        /// <summary>
        /// Impersonates the console user on this thread until disposed.
        /// </summary>
        public static IDisposable AsCurrentUser()
        {
            // The token is closed on leaving this block. The returned context reverts the thread
            // to the service's own identity when disposed.
            using (var token = GetCurrentUserToken(true))
            {
                return WindowsIdentity.Impersonate(token.DangerousGetHandle());
            }
        }

        public static string ExpandEnvironmentVariablesForUser(string value)
        {
            using (var token = GetCurrentUserToken(true))
            {
                // Capacity is in characters: 32 * 1024 = 32,768. A longer expansion, terminator
                // included, makes the call fail and throws Win32Exception.
                var expanded = new StringBuilder(32 * 1024);
                if (!ExpandEnvironmentStringsForUser(token.DangerousGetHandle(), value, expanded, expanded.Capacity))
                    throw new System.ComponentModel.Win32Exception();
                return expanded.ToString();
            }
        }

        /// <summary>
        /// Starts the program on the console user's desktop, as that user and with their
        /// environment.
        /// </summary>
        public static void StartProcessAsCurrentUser(string path)
        {
            using (var token = GetCurrentUserToken(true))
            {
                // With inherit false the block holds only the user's variables, none from this
                // service's environment.
                if (!CreateEnvironmentBlock(out var environment, token.DangerousGetHandle(), false))
                    throw new System.ComponentModel.Win32Exception();
                try
                {
                    // winsta0\default is the interactive desktop, so the program's windows show on
                    // the user's screen and not on the service's desktop.
                    var startupInfo = new STARTUPINFO { cb = Marshal.SizeOf(typeof(STARTUPINFO)), lpDesktop = @"winsta0\default" };
                    // applicationName is null, so the quoted path is the first command-line token
                    // and survives spaces. No arguments are passed. The working folder is the
                    // program's own.
                    if (!CreateProcessAsUser(token.DangerousGetHandle(), null, new StringBuilder("\"" + path + "\""), IntPtr.Zero, IntPtr.Zero, false,
                            CREATE_UNICODE_ENVIRONMENT, environment, System.IO.Path.GetDirectoryName(path), ref startupInfo, out var processInformation))
                        throw new System.ComponentModel.Win32Exception();

                    // Neither handle is used: the process is not waited on and keeps running after
                    // both are closed.
                    CloseHandle(processInformation.hThread);
                    CloseHandle(processInformation.hProcess);
                }
                finally
                {
                    // Freed once CreateProcessAsUser has returned, whether or not it succeeded.
                    DestroyEnvironmentBlock(environment);
                }
            }
        }
    }
}
