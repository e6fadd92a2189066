/*
 * Wraps the static PatchManager operations behind the installer interface. Each blocking call runs
 * on a thread-pool task so callers can await it without holding their own thread. Lists become
 * arrays with ToArray before the call, and a null list is passed on as a null array.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Jalmetec.Service.Services.ApplicationManagement
{
    public class ApplicationManagementInstaller : IApplicationManagementInstaller
    {
        public void ClearPreviousResults()
        {
            PatchManager.ClearPreviousResults();
        }

        public async Task InstallApplications(IList<string> install)
            => await Task.Run(() => PatchManager.install_apps(install?.ToArray()));

        public async Task<bool> InstallPackageManager()
        {
            // Awaiting the install first means the check below sees the state after the install
            // attempt has finished.
            await Task.Run(() => PatchManager.install_chocolatey());
            // The returned flag comes from a fresh detection check, not from the install call, so
            // it is true whenever the manager is present afterwards.
            return PatchManager.is_choco_installed();
        }

        public bool IsManagerInstalled()
            => PatchManager.is_choco_installed();

        public async Task RefreshInstalledApplications()
            => await Task.Run(() => PatchManager.get_local_apps());

        public async Task UninstallApplications(IList<string> uninstall)
            => await Task.Run(() => PatchManager.uninstall_apps(uninstall?.ToArray()));

        public async Task UpdatePackageManager()
            => await Task.Run(() => PatchManager.update_chocolatey());

        public async Task UpdateStatus()
            => await Task.Run(() => PatchManager.update_status());

        public async Task UpgradeApplications(IList<string> upgrade)
            => await Task.Run(() => PatchManager.upgrade_apps(upgrade?.ToArray()));
    }
}
