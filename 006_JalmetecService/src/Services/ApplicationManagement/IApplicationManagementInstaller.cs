/*
 * Declares operations on an application package manager. They install and update the manager
 * itself, install, upgrade or uninstall applications given as lists of strings, refresh the
 * installed list and update status. IsManagerInstalled and ClearPreviousResults are the only
 * synchronous members.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Jalmetec.Service.Services.ApplicationManagement
{
    public interface IApplicationManagementInstaller
    {
        void ClearPreviousResults();
        Task InstallApplications(IList<string> Install);
        Task<bool> InstallPackageManager();
        bool IsManagerInstalled();
        Task RefreshInstalledApplications();
        Task UninstallApplications(IList<string> unInstall);
        Task UpdatePackageManager();
        Task UpdateStatus();
        Task UpgradeApplications(IList<string> upgradeAppIds);
    }
}
