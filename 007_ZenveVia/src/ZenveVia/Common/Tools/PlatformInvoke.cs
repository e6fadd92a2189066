using System;
using System.Runtime.InteropServices;

namespace ZenveVia.Common.Tools
{
    /// <summary>
    /// Native session calls used by ActiveSession; the Wtsapi32 calls are the ANSI forms.
    /// </summary>
    public static class PlatformInvoke
    {
        public static class Kernel32
        {
            /// <summary>
            /// Returns 0xFFFFFFFF when no session is attached to the physical console.
            /// </summary>
            [DllImport("kernel32.dll")]
            public static extern uint WTSGetActiveConsoleSessionId();
        }

        public static class Wtsapi32
        {
            /// <summary>
            /// Nonzero on success. The array allocated into ppSessionInfo must be released with
            /// WTSFreeMemory.
            /// </summary>
            [DllImport("wtsapi32.dll", SetLastError = true)]
            public static extern int WTSEnumerateSessions(IntPtr hServer, int reserved, int version, ref IntPtr ppSessionInfo, ref int pCount);

            [DllImport("wtsapi32.dll")]
            public static extern void WTSFreeMemory(IntPtr pMemory);

            /// <summary>
            /// ppBuffer is allocated by the call and must be freed with WTSFreeMemory.
            /// </summary>
            [DllImport("wtsapi32.dll", SetLastError = true)]
            public static extern bool WTSQuerySessionInformation(IntPtr hServer, uint sessionId, StructsAndConstants.WTS_INFO_CLASS wtsInfoClass, out IntPtr ppBuffer, out uint pBytesReturned);
        }

        public static class StructsAndConstants
        {
            public static readonly IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;

            /// <summary>
            /// The layout must match the native ANSI struct, because entries are read in place from
            /// the array WTSEnumerateSessions returns.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            public struct WTS_SESSION_INFO
            {
                public uint SessionID;

                [MarshalAs(UnmanagedType.LPStr)]
                public string pWinStationName;

                public WTS_CONNECTSTATE_CLASS State;
            }

            /// <summary>
            /// Only two states are named, so other native states arrive as unnamed values.
            /// </summary>
            public enum WTS_CONNECTSTATE_CLASS
            {
                WTSActive = 0,
                WTSConnected = 1,
            }

            public enum WTS_INFO_CLASS
            {
                WTSUserName = 5,
            }
        }
    }
}
