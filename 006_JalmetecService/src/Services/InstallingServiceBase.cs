using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;
using Jalmetec.Service.Services.Api;
using Serilog;
using ZenveVia.Common.Tools;

namespace Jalmetec.Service.Services
{
    /// <summary>
    /// A remote-access program brought by the customer (TeamViewer, ScreenConnect): installs it
    /// from the given installer when it is missing, starts its stopped services, and reports its
    /// client id as an asset field.
    /// </summary>
    public abstract class InstallingServiceBase
    {
        private static readonly TimeSpan InstallTimeout = TimeSpan.FromMinutes(30);

        private readonly string _assetFieldName;
        private readonly IServerApi _serverApi;

        protected InstallingServiceBase(string serviceName, string assetFieldName, IServerApi serverApi)
        {
            ServiceName = serviceName;
            _assetFieldName = assetFieldName;
            _serverApi = serverApi;
        }

        /// <summary>
        /// The program's name as installed; its services' names start with it.
        /// </summary>
        protected string ServiceName { get; }

        protected abstract bool IsInstalled();

        protected abstract string GetClientID();

        protected virtual IEnumerable<ServiceController> GetServices()
        {
            return ServiceController.GetServices()
                .Where(s => s.ServiceName.StartsWith(ServiceName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// installerUrl may be empty: a missing program is then only logged.
        /// </summary>
        public async Task InstallIfNeeded(string installerUrl)
        {
            try
            {
                if (!IsInstalled())
                {
                    if (string.IsNullOrWhiteSpace(installerUrl))
                    {
                        Log.Debug("{name} is not installed and there is no installer.", ServiceName);
                        return;
                    }

                    Install(installerUrl);
                    if (!IsInstalled())
                    {
                        Log.Error("{name} is still not installed after running its installer.", ServiceName);
                        return;
                    }
                }

                foreach (var service in GetServices())
                {
                    using (service)
                    {
                        if (service.Status == ServiceControllerStatus.Stopped)
                            service.TryStart(TimeSpan.FromMinutes(1));
                    }
                }

                await _serverApi.SetAssetField(_assetFieldName, GetClientID());
            }
            catch (Exception e)
            {
                Log.Error(e, "Error checking {name}.", ServiceName);
            }
        }

        /// <summary>
        /// An .msi installer runs through msiexec; any other runs as it is. Both run silently.
        /// </summary>
        private void Install(string installerUrl)
        {
            var isMsi = installerUrl.Split('?')[0].EndsWith(".msi", StringComparison.OrdinalIgnoreCase);
            var installerPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + (isMsi ? ".msi" : ".exe"));
            try
            {
                Log.Information("Installing {name} from {url}.", ServiceName, installerUrl);
                using (var client = WebClientUtils.Create())
                {
                    client.DownloadFile(installerUrl, installerPath);
                }

                var result = isMsi
                    ? ProcessUtils.ExecuteHiddenApp(InstallTimeout, "msiexec.exe", $"/i \"{installerPath}\" /qn /norestart", true)
                    : ProcessUtils.ExecuteHiddenApp(InstallTimeout, installerPath, "", true);
                Log.Information("{name} installation finished: {result}", ServiceName, result);
            }
            finally
            {
                FileUtils.DeleteFileSafe(installerPath, out _);
            }
        }
    }
}
