using System;
using System.Threading.Tasks;
using Jalmetec.Service.Services.Api;
using Serilog;

namespace Jalmetec.Service.Services
{
    /// <summary>
    /// Keeps the customer's own remote-access programs as the options say: TeamViewer's and
    /// ScreenConnect's client ids are reported (ScreenConnect is installed when asked), and
    /// Splashtop is installed or removed.
    /// </summary>
    public class ByoSoftwareService : IByoSoftwareService
    {
        private readonly IStorageService _storage;
        private readonly IServerApi _serverApi;
        private readonly IRegistryService _registry;
        private readonly ISplashtopService _splashtopService;

        public ByoSoftwareService(IStorageService storage, IServerApi serverApi, IRegistryService registry, ISplashtopService splashtopService)
        {
            _storage = storage;
            _serverApi = serverApi;
            _registry = registry;
            _splashtopService = splashtopService;
        }

        public Task InstallTeamViewerIfNeeded()
        {
            // The options carry no TeamViewer installer, so an installed TeamViewer is only
            // reported.
            return new TeamViewerService(_registry, _serverApi).InstallIfNeeded(null);
        }

        public Task InstallScreenConnectIfNeeded()
        {
            var options = _storage.Device?.BrinefenOptionStorage?.ScreenConnect;
            if (options?.IsInstall != true)
                return Task.CompletedTask;

            return new ScreenConnectService(_registry, _serverApi, _storage).InstallIfNeeded(options.InstallerUrl);
        }

        /// <summary>
        /// Install does nothing unless Splashtop is enabled, Uninstall nothing while it is, so
        /// running both applies whichever the options ask for.
        /// </summary>
        public async Task InstallOrUninstallSplashtopIfNeeded()
        {
            try
            {
                var options = _storage.Device?.BrinefenOptionStorage?.Splashtop;
                await _splashtopService.Install(options);
                await _splashtopService.Uninstall(options);
            }
            catch (Exception e)
            {
                Log.Error(e, "Error installing or uninstalling Splashtop.");
            }
        }
    }
}
