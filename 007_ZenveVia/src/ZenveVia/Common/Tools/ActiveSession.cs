/*
 * Lists interactive Windows sessions through the WTS API and resolves their user names.
 * GetSessionList puts the current console session first. It then adds each active or connected
 * session from WTSEnumerateSessions, other than the console and id uint.MaxValue, typed as RDP. A
 * user-name lookup that fails falls back to the local SYSTEM account name, and
 * IsAnyUserSessionActive uses that name to detect real users.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using ZenveVia.Common.Tools.Models;
using static ZenveVia.Common.Tools.PlatformInvoke.Kernel32;
using static ZenveVia.Common.Tools.PlatformInvoke.StructsAndConstants;
using static ZenveVia.Common.Tools.PlatformInvoke.Wtsapi32;

namespace ZenveVia.Common.Tools
{
    public static class ActiveSession
    {
        public static List<WindowsSession> GetSessionList()
        {
            var consoleSessionId = WTSGetActiveConsoleSessionId();
            var userName = GetUsernameFromSessionId(consoleSessionId);
            // The console entry is added unconditionally, before and regardless of enumeration
            // success.
            var sessionList = new List<WindowsSession>
            {
                new WindowsSession {Id = consoleSessionId, Name = "Console", Type = WindowsSessionType.Console, UserName = userName}
            };

            var buffer = IntPtr.Zero;
            var count = 0;

            try
            {
                // Reserved must be 0 and version 1; a zero return means failure, leaving only the
                // console entry.
                if (WTSEnumerateSessions(WTS_CURRENT_SERVER_HANDLE, 0, 1, ref buffer, ref count) != 0)
                {
                    // The buffer holds count structs back to back, so the pointer advances by
                    // their marshalled size.
                    var dataSize = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
                    var nextSessionInfoPtr = buffer;
                    
                    for (var i = 0; i < count; i++)
                    {
                        var sessionInfo = (WTS_SESSION_INFO) Marshal.PtrToStructure(nextSessionInfoPtr, typeof(WTS_SESSION_INFO));
                        nextSessionInfoPtr += dataSize;

                        if (sessionInfo.State == WTS_CONNECTSTATE_CLASS.WTSActive || sessionInfo.State == WTS_CONNECTSTATE_CLASS.WTSConnected)
                        {
                            // The console is already listed, and uint.MaxValue is the id WTS uses
                            // when no session applies.
                            if (sessionInfo.SessionID != consoleSessionId && sessionInfo.SessionID != uint.MaxValue)
                            {
                                sessionList.Add(new WindowsSession
                                {
                                    Id = sessionInfo.SessionID,
                                    Name = sessionInfo.pWinStationName,
                                    Type = WindowsSessionType.RDP,
                                    UserName = GetUsernameFromSessionId(sessionInfo.SessionID)
                                });
                            }
                        }
                    }
                }
            }
            finally
            {
                // Frees the WTS-allocated array on every path, including when enumeration throws
                // midway.
                WTSFreeMemory(buffer);
            }

            return sessionList;
        }

        public static string GetUsernameFromSessionId(uint sessionId)
        {
            var username = GetSystemAccountName();
            // When size is 1 or less, the string is empty and the SYSTEM name is kept.
            if (WTSQuerySessionInformation(IntPtr.Zero, sessionId, WTS_INFO_CLASS.WTSUserName, out var buffer, out var size))
            {
                if (size > 1)
                    username = Marshal.PtrToStringAnsi(buffer);
                // Frees the buffer only when the query succeeded.
                WTSFreeMemory(buffer);
            }

            return username;
        }

        public static bool IsAnyUserSessionActive()
        {
            var systemAccountName = GetSystemAccountName();
            // True when any listed session's user name differs from SYSTEM, ignoring case.
            // Sessions whose lookup failed carry the SYSTEM name and do not count.
            return GetSessionList().Any(x => !string.Equals(systemAccountName, x.UserName, StringComparison.OrdinalIgnoreCase));
        }

        public static bool IsCurrentProcessInSession(int? targetSessionId)
        {
            // A null target means the active console session.
            return Process.GetCurrentProcess().SessionId == ((uint?) targetSessionId ?? WTSGetActiveConsoleSessionId());
        }

        private static string GetSystemAccountName()
        {
            var systemAccountSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            var systemAccount = systemAccountSid?.Translate(typeof(NTAccount));
            var systemAccountNameWithDomain = systemAccount?.ToString();
            // The translated account is domain-qualified, so splitting on the backslash and
            // keeping the last part gives the bare account name, as the WTS query reports it.
            var systemAccountNameParts = systemAccountNameWithDomain?.Split('\\');
            return systemAccountNameParts?.LastOrDefault();
        }
    }
}
