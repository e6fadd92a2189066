/*
 * Detects the Windows version through RtlGetVersion in ntdll and returns it either as a display
 * string or as an OsVersion. Both public methods fill the same struct after setting its size
 * field. They map major version, minor version and product type to a name through GetName. On any
 * exception they log and return an "Unspecified OS" result.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Serilog;

namespace ZenveVia.Common.Tools
{
    public static class EnvironmentUtils
    {
        /// <summary>
        /// The result on failure, with all version numbers set to zero.
        /// </summary>
        private static readonly OsVersion UnspecifiedVersion = new OsVersion("Unspecified OS", 0, 0, 0);
        
        /// <summary>
        /// Product type for workstation editions; GetName treats any other value as a server.
        /// </summary>
        private const byte VER_NT_WORKSTATION = 1;
        /// <summary>
        /// GetName compares the suite mask by equality, so Home Server is named only when this is
        /// the sole bit set.
        /// </summary>
        private const ushort VER_SUITE_WH_SERVER = 0x00008000;

        [DllImport("ntdll.dll")]
        private static extern int RtlGetVersion(ref PRTL_OSVERSIONINFOEXW version);

        /// <summary>
        /// The sequential Unicode layout must match the native extended version struct field by
        /// field; szCSDVersion is an inline buffer of 128 UTF-16 characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PRTL_OSVERSIONINFOEXW
        {
            public uint dwOSVersionInfoSize;
            public uint dwMajorVersion;
            public uint dwMinorVersion;
            public uint dwBuildNumber;
            public uint dwPlatformId;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
            public ushort wServicePackMajor;
            public ushort wServicePackMinor;
            public ushort wSuiteMask;
            public byte wProductType;
            public byte wReserved;
        }

        private const string UnspecifiedName = "Unspecified OS";

        public static string GetOperationSystemName()
        {
            try
            {
                var osVersionInfo = new PRTL_OSVERSIONINFOEXW();
                // The size must be set before the call so the extended layout is recognised.
                osVersionInfo.dwOSVersionInfoSize = (uint)Marshal.SizeOf(osVersionInfo);
                RtlGetVersion(ref osVersionInfo);
                return GetVersionHumanReadable(osVersionInfo);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error detecting OS");
                return UnspecifiedName;
            }
        }

        public static OsVersion GetOperationSystemVersion() {
            try {
                var osVersionInfo = new PRTL_OSVERSIONINFOEXW();
                osVersionInfo.dwOSVersionInfoSize = (uint)Marshal.SizeOf(osVersionInfo);
                RtlGetVersion(ref osVersionInfo);
                return GetVersionStructured(osVersionInfo);
            } catch (Exception ex) {
                Log.Error(ex, "Error detecting OS");
                return UnspecifiedVersion;
            }
        }

        public class OsVersion
        {
            public string Name { get; }
            public uint Major { get; }
            public uint Minor { get; }
            public uint Build { get; }

            public OsVersion(string name, uint major, uint minor, uint build) {
                Name = name;
                Major = major;
                Minor = minor;
                Build = build;
            }
        }

        private static OsVersion GetVersionStructured(PRTL_OSVERSIONINFOEXW version) {
            return new OsVersion(GetName(version), version.dwMajorVersion, version.dwMinorVersion, version.dwBuildNumber);
        }

        private static string GetVersionHumanReadable(PRTL_OSVERSIONINFOEXW version)
        {
            var builder = new StringBuilder();
            builder.Append(GetName(version));
            // For example, "Windows 7 Build 7601 x64" followed by any service-pack text.
            builder.Append($" Build {version.dwBuildNumber}");
            builder.Append(" " + GetArch());

            if (!string.IsNullOrWhiteSpace(version.szCSDVersion))
            {
                builder.Append(" " + version.szCSDVersion);
            }
            
            return builder.ToString();
        }

        private static string GetArch()
        {
            // Reports the operating system's bitness, not the process's bitness, and shows 32-bit
            // as "x32".
            return Environment.Is64BitOperatingSystem ? "x64" : "x32";
        }

        private static string GetName(PRTL_OSVERSIONINFOEXW version)
        {
            // Every 10.0 workstation build gets this name, whatever its build number.
            if (version.dwMajorVersion == 10 
                && version.dwMinorVersion == 0
                && version.wProductType == VER_NT_WORKSTATION)
                return "Windows 10";

            // 6.3 and 10.0 servers match no branch and reach the fallback format.
            if (version.dwMajorVersion == 6 && version.dwMinorVersion == 3 && version.wProductType == VER_NT_WORKSTATION)
                return "Windows 8.1";

            if (version.dwMajorVersion == 6 && version.dwMinorVersion == 2)
                return version.wProductType == VER_NT_WORKSTATION ? "Windows 8" : "Windows Server 2012";
            if (version.dwMajorVersion == 6 && version.dwMinorVersion == 1)
                return version.wProductType == VER_NT_WORKSTATION ? "Windows 7" : "Windows Server 2008 R2";
            if (version.dwMajorVersion == 6 && version.dwMinorVersion == 0)
                return version.wProductType == VER_NT_WORKSTATION ? "Windows Vista" : "Windows Server 2008";
            if (version.dwMajorVersion == 5 && version.dwMinorVersion == 2)
            {
                if (version.wProductType == VER_NT_WORKSTATION)
                    return "Windows XP Professional x64 Edition";
                return version.wSuiteMask == VER_SUITE_WH_SERVER ? "Windows Home Server" : "Windows Server 2003";
            }

            if (version.dwMajorVersion == 5 && version.dwMinorVersion == 1)
                return "Windows XP";
            if (version.dwMajorVersion == 5 && version.dwMinorVersion == 0)
                return "Windows 2000";

            // For example, major 10, minor 0, product type 3 and suite mask 272 give "Unspecified
            // OS 10.0 (3, 272)".
            return $"{UnspecifiedName} {version.dwMajorVersion}.{version.dwMinorVersion} ({version.wProductType}, {version.wSuiteMask})";
        }
    }
}
