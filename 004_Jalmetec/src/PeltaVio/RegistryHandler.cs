using Microsoft.Win32;
using ZenveVia.Common.Tools;
using System;
using System.Security.Principal;

namespace PeltaVio
{
    /// <summary>
    /// Static class to handle registry keys.  Handles a lot of overhead from the calling application
    /// and how it handles retreiving the value, writing the value, etc.
    /// </summary>
    public static class RegistryHandler
    {
        #region Properties

        /// <summary>
        /// Opened or created under HKLM on each use, so values written through other keys since are
        /// seen. Creating the key needs write access to HKLM.
        /// </summary>
        public static RegistryKey RegKey => Registry.LocalMachine.CreateSubKey(ProductKey);

        public static String ProductKey
        {
            get
            {
                // On 64-bit Windows the 32-bit view path is spelled out with Wow6432Node.
                if (Environment.Is64BitOperatingSystem)
                {
                    return @"SOFTWARE\Wow6432Node\ZenveVia\" + ProductNameProvider.Instanse.Name + "\\";
                }
                return @"SOFTWARE\ZenveVia\" + ProductNameProvider.Instanse.Name + "\\";
            }
        }

        #endregion Properties

        #region Methods

        public static String read_key(string key, String @default = "")
        {
            try
            {
                // Non-string values come back as their ToString text, e.g. a DWORD 5 as "5".
                using (var regKey = RegKey)
                    return (regKey.GetValue(key) ?? @default).ToString();
            }
            catch (Exception er)
            {
                DebugHandler.write_debug("Reading Key: " + er.Message, DebugType.Warning);
                return @default;
            }
        }

        public static void write_key(string key, String value, RegistryValueKind type = RegistryValueKind.String)
        {
            try
            {
                // The value is always passed as a string; for DWord, SetValue converts it to an
                // integer. Failures are only logged.
                using (var regKey = RegKey)
                {
                    regKey.SetValue(key, (value ?? "").ToString(), type);
                    regKey.Flush();
                }
            }
            catch (Exception er)
            {
                DebugHandler.write_debug("Writing registry key: " + key + " - " + value + " - " + er.Message, type: DebugType.ERROR);
            }
        }

        public static void delete_key(string key)
        {
            try
            {
                // DeleteValue throws for a missing value, so an absent one returns quietly.
                using (var regKey = RegKey)
                {
                    if (regKey.GetValue(key) == null)
                    {
                        return;
                    }
                    regKey.DeleteValue(key);
                    regKey.Flush();
                }
            }
            catch (Exception er)
            {
                DebugHandler.write_debug("Deleting registry key: " + key + " - " + er.Message, type: DebugType.ERROR);
            }
        }

        #endregion Methods
    }
}
