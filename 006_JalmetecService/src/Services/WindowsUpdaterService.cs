/*
 * Applies this device's stored Windows patch-management settings by passing them, with the device
 * uuid and server URL, to a static handler.
 */
using Jalmetec.Service.ClientCommunication;
using PeltaVio;

namespace Jalmetec.Service.Services
{
    public interface IWindowsUpdaterService
    {
        void ApplaySettings();
    }

    public class WindowsUpdaterService : IWindowsUpdaterService
    {
        private readonly IStorageService storage;

        public WindowsUpdaterService(IDependencyResolver resolver)
        {
            storage = resolver.GetStorage();
        }

        public void ApplaySettings()
        {
            // The settings and uuid come from the resolver-supplied storage, while the URL is read
            // from StorageService.Current.
            WindowsUpdateHandler.apply_settings(storage.WindowsPatchManagmentSettings,storage.Device.Uuid,
                StorageService.Current.Settings.Url);
        }
    }
}
