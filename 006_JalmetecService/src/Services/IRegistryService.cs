/*
 * String key-value access plus subkey helpers. UserRequestService reads and writes its
 * crash-analysis timestamp through Read and Write, and Open defaults to writable.
 */
namespace Jalmetec.Service.Services
{
    public interface IRegistryService
    {
        string ProductKey { get; }
        string Read(string key);
        void Write(string key, string value);
        void Delete(string key);
        ProxyRegistryKey OpenOrCreateSubkey(string parentKey, string nameOfNewKey);
        ProxyRegistryKey Open(string parentKey, bool writable = true);
        bool RebootRequired { get; }
        bool IsInstalledProgram(string programName);
    }
}
