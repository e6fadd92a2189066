using System;
using System.Linq;
using Microsoft.Win32;
using PeltaVio;

namespace Jalmetec.Service.Services
{
    /// <summary>
    /// The product's registry values, kept under the same key as PeltaVio.RegistryHandler, which
    /// does the reads and writes; Open and OpenOrCreateSubkey take paths relative to HKLM.
    /// </summary>
    public class RegistryService : IRegistryService
    {
        public static IRegistryService Current { get; } = new RegistryService();

        public string ProductKey => RegistryHandler.ProductKey.TrimEnd('\\');

        public string Read(string key) => RegistryHandler.read_key(key);

        public void Write(string key, string value) => RegistryHandler.write_key(key, value);

        public void Delete(string key) => RegistryHandler.delete_key(key);

        /// <summary>
        /// The device uuid the installer stored (BrinefenRegistryServiceBase.SetUuid), or "".
        /// </summary>
        public string GetUuid() => Read(BrinefenRegistryServiceBase.UuidValueName);

        public ProxyRegistryKey OpenOrCreateSubkey(string parentKey, string nameOfNewKey)
        {
            return new ProxyRegistryKey(Registry.LocalMachine.CreateSubKey(parentKey + "\\" + nameOfNewKey));
        }

        public ProxyRegistryKey Open(string parentKey, bool writable = true)
        {
            var key = Registry.LocalMachine.OpenSubKey(parentKey, writable);
            return key == null ? null : new ProxyRegistryKey(key);
        }

        /// <summary>
        /// Windows Update or Component Based Servicing has left its reboot marker key.
        /// </summary>
        public bool RebootRequired
        {
            get
            {
                using (var windowsUpdate = Open(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired", false))
                using (var servicing = Open(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending", false))
                {
                    return windowsUpdate != null || servicing != null;
                }
            }
        }

        /// <summary>
        /// A program counts when an installed program's display name starts with the given name,
        /// e.g. "ScreenConnect Client" matches "ScreenConnect Client (0123abcd)".
        /// </summary>
        public bool IsInstalledProgram(string programName)
        {
            var programs = new InstalledProgramsService().GetInstalledPrograms();
            return programs.IsSuccess && programs.Value.Any(name => name.StartsWith(programName, StringComparison.OrdinalIgnoreCase));
        }
    }
}
