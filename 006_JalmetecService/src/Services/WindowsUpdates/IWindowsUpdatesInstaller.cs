/*
 * Installs Windows updates and returns a Result. It installs all available updates, those a
 * WindowsPatchPolicy selects, or a single id with an optional KB list under the given reboot
 * settings.
 */
using CSharpFunctionalExtensions;
using Jalmetec.Contracts.Models;
using Jalmetec.Service.Services.Api.WebModels.WindowsPatchModels;

namespace Jalmetec.Service.Services.WindowsUpdates
{
    public interface IWindowsUpdatesInstaller
    {
        Result InstallAllAvailableUpdates();
        Result InstallUpdatesBy(WindowsPatchPolicy policy);
        Result InstallUpdate(WindowsPatchRebootSettings rebootSettings, string id, string[] kbs = null);
    }
}
