/*
 * Decides whether a stored application management policy applies and, if so, makes sure a package
 * manager is installed and current before passing the policy to a scheduler. The scheduler is
 * created once, on the first call that has a policy, and that same instance receives each later
 * policy. When no policy is stored, ApplyPolicy disposes any existing scheduler. RunUpdates takes
 * the patch path only in the cases where the policy path does not apply.
 */
using System;
using System.Threading.Tasks;
using Jalmetec.Contracts.Models;
using Jalmetec.Service.Utils;
using ZenveVia.Common.Tools;
using Serilog;

namespace Jalmetec.Service.Services.ApplicationManagement
{
    /// <summary>
    /// Applies the stored application management policy through a scheduler; Jalmetec never uses it.
    /// </summary>
    public class ApplicationManagementService : IApplicationManagementService
    {
        private readonly IApplicationManagementInstaller _packageManagementInstaller;

        private readonly IStorageService _storageService;

        private readonly IBrinefenRegistryService _brinefenRegistryService;

        private readonly ITime _timeServices;
        /// <summary>
        /// Not readonly because it is created lazily in ApplyPolicy rather than in the constructor.
        /// </summary>
        private IApplicationManagementScheduler _applicationManagementScheduler;

        public ApplicationManagementService(IStorageService storageService,
                                            IBrinefenRegistryService brinefenRegistryService,
                                            IApplicationManagementInstaller packageManagementInstaller,
                                            ITime timeServices)
        {
            _packageManagementInstaller = packageManagementInstaller;
            _storageService = storageService;
            _brinefenRegistryService = brinefenRegistryService;
            _timeServices = timeServices;
        }

        public bool IsApplicationManagementEnabled()
        {
            // The null-conditional chain returns false if storage, the device, its option storage
            // or the policy is missing, so none of these can throw here.
            if (_storageService?.Device?.BrinefenOptionStorage?.ApplicationManagementPolicy == null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs patch updates only when application management does not apply: always for Jalmetec,
        /// otherwise only when no policy is stored. The two paths never both run.
        /// </summary>
        public void RunUpdates()
        {
            if (ProductNameProvider.Instanse.IsJalmetec || !IsApplicationManagementEnabled())
            {
                PatchManager.run_updates();
            }
        }

        public async Task ApplyPolicy()
        {
            try
            {
                if (ProductNameProvider.Instanse.IsJalmetec)
                {
                    Log.Debug("{methodName}: Application Management is for Brinefen only.  Aborting.", nameof(ApplyPolicy));
                    return;
                }
                
                if (!IsApplicationManagementEnabled())
                {
                    Log.Debug("{methodName}: No application management policy.  Disposing of scheduler (if present).", nameof(ApplyPolicy));
                    _applicationManagementScheduler?.Dispose();
                    return;
                }

                // If the manager is missing and installation fails, the method stops before
                // updating, refreshing or touching the scheduler.
                if (!_packageManagementInstaller.IsManagerInstalled())
                {
                    if (!await _packageManagementInstaller.InstallPackageManager())
                    {
                        Log.Warning("{methodName}: Unable to install package manager.", nameof(ApplyPolicy));
                        return;
                    }
                }

                // Updating and refreshing the installed-application list comes before applying the
                // policy, so the scheduler works against the current state.
                await _packageManagementInstaller.UpdatePackageManager();
                await _packageManagementInstaller.RefreshInstalledApplications();

                ApplicationManagementPolicy policy = _storageService.Device.BrinefenOptionStorage.ApplicationManagementPolicy;
                Log.Debug("{methodName}: Applying application management policy: {@policy}.", nameof(ApplyPolicy), policy);

                // The policy passed at creation is the first one seen; later calls reuse the same
                // instance and hand it the new policy through ApplyPolicy.
                if (_applicationManagementScheduler == null)
                {
                    _applicationManagementScheduler = CreateApplicationManagementScheduler(policy);
                }
                _applicationManagementScheduler.ApplyPolicy(policy);

            }
            catch (Exception e)
            {
                // Every exception is logged and swallowed, so the returned task completes normally
                // even when applying the policy fails.
                Log.Error(e, "{methodName}: Error applying application management policy.", nameof(ApplyPolicy));
            }
        }

        private ApplicationManagementScheduler CreateApplicationManagementScheduler(ApplicationManagementPolicy policy)
        {
            return new ApplicationManagementScheduler(policy, _brinefenRegistryService, _storageService, _packageManagementInstaller, _timeServices);
        }
    }
}
