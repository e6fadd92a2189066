using CSharpFunctionalExtensions;
using Jalmetec.Service.Services;

namespace LanlaLia
{
    /// <summary>
    /// What an earlier install left in the product's registry key: the device uuid the service
    /// reads and the owner name Installer.save_device_info writes. Each read opens and closes the
    /// key, so nothing stays open across the cleanup that deletes it.
    /// </summary>
    public class InstallerRegistryWrapper : BrinefenRegistryServiceBase
    {
        public InstallerRegistryWrapper() : base(null, null, null)
        {
        }

        public Result<string> GetDeviceUuid() => GetUuid();

        public Result<string> GetCustomerName() => GetString(RootKey, ProductKey, "OwnerName");
    }
}
