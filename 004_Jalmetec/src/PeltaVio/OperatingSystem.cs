/*
 * Classifies the running Windows release by reading the Win32_OperatingSystem version through WMI
 * and mapping its numbers onto a small enum, logging the version it read.
 */
using System;
using System.Linq;

namespace PeltaVio
{
    public static class OperatingSystem
    {
        #region Enum

        /// <summary>
        /// WindowsUpdateHandler tests for Ten and Win11x64 together to choose the active-hours
        /// path, so a new member would need adding to those checks to take that path.
        /// </summary>
        public enum Windows
        {
            XP,
            Vista,
            Seven,
            Eight,
            Ten,
            Win11x64
        }

        #endregion Enum

        #region Methods

        public static Windows check()
        {
            try
            {
                // Each call runs a fresh WMI query; nothing is cached between calls.
                System.Management.ManagementObjectSearcher manamentSearch = new System.Management.ManagementObjectSearcher("SELECT Version FROM Win32_OperatingSystem");
                var firstOrDefault = manamentSearch.Get().OfType<System.Management.ManagementObject>().FirstOrDefault();

                // If WMI returns no object, firstOrDefault is null and indexing it throws, which
                // the catch below turns into Ten.
                var version = firstOrDefault["Version"];
                Version result;

                // E.g. "6.3.9600" gives 6.3 and maps to Eight, as does 6.2; 10.0 maps to Ten, or to
                // Win11x64 from build 22000 on a 64-bit OS.
                // Any other or unparsable version falls through to XP.
                if (Version.TryParse(version?.ToString(), out result))
                {
                    var major = result.Major;
                    var minor = result.Minor;

                    DebugHandler.write_debug("OS Version check: " + major + "." + minor, DebugType.Info);

                    // Windows 11 still reports 10.0; it is told apart by its build, 22000 and up.
                    if (major == 10 && result.Build >= 22000 && Environment.Is64BitOperatingSystem)
                    {
                        return Windows.Win11x64;
                    }
                    if (major == 10)
                    {
                        return Windows.Ten;
                    }
                    if (major == 6 && minor >= 2)
                    {
                        return Windows.Eight;
                    }
                    if (major == 6 && minor == 1)
                    {
                        return Windows.Seven;
                    }
                    if (major == 6 && minor == 0)
                    {
                        return Windows.Vista;
                    }
                }

                return Windows.XP;
            }
            catch (Exception er)
            {
                DebugHandler.write_debug("Error checking OS: " + er.Message, DebugType.Info);
                // A failed query assumes Ten, whereas a version that was read but not recognised
                // gives XP, so the two defaults differ.
                return Windows.Ten;
            }
        }

        #endregion Methods
    }
}
