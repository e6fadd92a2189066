using System;
using Microsoft.Win32;

namespace Jalmetec.Service.Services
{
    /// <summary>
    /// A registry key handed out by IRegistryService, closed on Dispose.
    /// </summary>
    public class ProxyRegistryKey : IDisposable
    {
        private readonly RegistryKey key;

        public ProxyRegistryKey(RegistryKey key)
        {
            this.key = key;
        }

        public object GetValue(string name) => key.GetValue(name);

        public string[] GetSubKeyNames() => key.GetSubKeyNames();

        public void SetValue(string name, object value) => key.SetValue(name, value);

        /// <summary>
        /// A missing value is no error.
        /// </summary>
        public void DeleteValue(string name) => key.DeleteValue(name, false);

        public void Dispose() => key.Dispose();
    }
}
