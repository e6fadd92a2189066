/*
 * Runs a network discovery scan through an external FingKit host and posts the result to the
 * server. Scan chains three stages, each only after the previous one succeeded. First it installs
 * a packet-capture driver unless WinPCap or Npcap is found. Next it downloads and unpacks the host
 * files unless their folder has content. Finally it starts the host, talks to it over a named
 * pipe, validates the license, picks a network interface and runs discovery, and sends the
 * resulting JSON through the server API.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CSharpFunctionalExtensions;
using Jalmetec.Service.Services.Api;
using Jalmetec.Service.Services.Fing;
using Jalmetec.Tools;
using ZenveVia.Common.Tools;
using Serilog;

namespace Jalmetec.Service.Services
{
    public class FingService : IFingService
    {
        private readonly IExeRunner _exeRunner;
        private readonly IServerApi _serverApi;
        private readonly IFilesService _filesService;
        private readonly IInstalledProgramsService _installedProgramsService;
        private readonly IZipService _zipService;
        private readonly IFingKitProxyFactory _fingKitProxyFactory;
        private readonly ITempDownloadService _tempDownloadService;
        private readonly IFirewallService _firewallService;

        /// <summary>
        /// Sent to the host before any other request; the workflow stops if validation fails.
        /// </summary>
        private const string FingLicenseKey = "YOUR_FING_LICENSE_KEY";
        /// <summary>
        /// Names checked through the installed-programs service; finding either one counts as
        /// having a capture driver.
        /// </summary>
        private const string WinPCapRegistryKeyName = "WinPcapInst";
        private const string NpCapRegistryKeyName = "NpcapInst";
        /// <summary>
        /// Short pipe name used by the proxy and as the firewall entry name; the host itself
        /// receives the full path form below.
        /// </summary>
        private const string FingKitHostPipeName = "FingKitHost";

        /// <summary>
        /// Unzip target, and the folder whose emptiness decides whether the host files are
        /// downloaded.
        /// </summary>
        private static readonly string FingKitHostLocation =
            Path.Combine(PathUtils.ToProgramDataPath("bin"), "fingKitHost");

        private static readonly string FingKitHostExePath = Path.Combine(FingKitHostLocation, "FingKitHost.exe");

        private static string FingKitHostPipeNameForHost => $@"\\.\pipe\{FingKitHostPipeName}";

        private const string WinpcapInstallerUrl =
            "https://downloads.example/winpcap/winpcap-fing-4.1.3.exe";

        private const string FingFilesArchiveUrl =
            "https://downloads.example/fingfiles/FingKitHost.zip";

        public FingService(IExeRunner exeRunner, IServerApi serverApi, IFilesService filesService,
            IInstalledProgramsService installedProgramsService, IZipService zipService,
            IFingKitProxyFactory fingKitProxyFactory, ITempDownloadService tempDownloadService,
            IFirewallService firewallService)
        {
            _exeRunner = exeRunner;
            _serverApi = serverApi;
            _filesService = filesService;
            _installedProgramsService = installedProgramsService;
            _zipService = zipService;
            _fingKitProxyFactory = fingKitProxyFactory;
            _tempDownloadService = tempDownloadService;
            _firewallService = firewallService;
        }

        private Task<Result> InstallWinPCapIfNotInstalled()
        {
            return _installedProgramsService.IsProgramInstalled(WinPCapRegistryKeyName)
                .OnBoth(winpcapInstalledResult =>
                {
                    // A failed or negative WinPCap check falls through to the Npcap check, so the
                    // next step sees only the Npcap result.
                    if (!winpcapInstalledResult.IsFailure && winpcapInstalledResult.Value)
                    {
                        return winpcapInstalledResult;
                    }

                    return _installedProgramsService.IsProgramInstalled(NpCapRegistryKeyName);
                })
                .OnBoth(async winpcapInstalledResult =>
                {
                    // Anything other than a successful positive answer, including a failed check,
                    // leads to downloading and running the installer.
                    if (winpcapInstalledResult.IsSuccess && winpcapInstalledResult.Value)
                    {
                        Log.Debug("WinPCap or NpCap is already installed");
                        return Result.Ok();
                    }

                    return await _tempDownloadService.DownloadIntoTempFile(WinpcapInstallerUrl)
                        .OnSuccess(winpcapTempFileInstaller =>
                        {
                            // The temporary installer file is disposed once the installer run
                            // returns.
                            using (winpcapTempFileInstaller)
                            {
                                // The installer runs with /S and a 30-minute limit.
                                return _exeRunner.Run(winpcapTempFileInstaller.TempFilePath, new[] {"/S"},
                                        TimeSpan.FromMinutes(30))
                                    .OnSuccess(output =>
                                    {
                                        Log.Information("WinPCap was successfully installed, {output}", output);
                                    });
                            }
                        });
                });
        }

        private Task<Result> DownloadFingFilesIfNeeded()
        {
            return _filesService.DirectoryEmpty(FingKitHostLocation).OnBoth(async isFingExeDirEmptyResult =>
            {
                // Only a successful check that finds files skips the download; an empty folder and
                // a failed check both lead to a download.
                if (isFingExeDirEmptyResult.IsSuccess && !isFingExeDirEmptyResult.Value)
                {
                    Log.Debug("Fing exe directory not empty");
                    return Result.Ok();
                }

                // After unzipping, the host executable is added to the firewall under the pipe
                // name. This happens only on the download path, not when the files were already
                // there.
                return await _tempDownloadService.DownloadIntoTempFile(FingFilesArchiveUrl)
                    .OnSuccess(fingFilesArchiveTempFile =>
                    {
                        using (fingFilesArchiveTempFile)
                        {
                            return _zipService.Unzip(fingFilesArchiveTempFile.TempFilePath, FingKitHostLocation);
                        }
                    }).OnSuccess(() => _firewallService.AddApplication(FingKitHostPipeName, FingKitHostExePath));
            });
        }

        public Task<Result> Scan()
        {
            return ResultExt.TryAsync(async () =>
            {
                // A failure at any stage skips the later ones, and the final OnSuccess unwraps the
                // inner Result so the caller gets a single Result.
                return await InstallWinPCapIfNotInstalled().OnSuccess(() => DownloadFingFilesIfNeeded()).OnSuccess(() =>
                    StartFingKitHostAndRunScan());
            }, false, "FingScan").OnSuccess(scanResult => scanResult);
        }

        private async Task<Result> StartFingKitHostAndRunScan()
        {
            // The proxy is created before the host process starts but connects only after the
            // start succeeds. Because of the nested using blocks, the process is disposed before
            // the proxy.
            var fingKitProxy = _fingKitProxyFactory.ConnectToFingKit(FingKitHostPipeName);

            using (fingKitProxy)
            {
                // The host is told to listen on the full pipe path.
                var fingKitHostStartResult = _exeRunner.Start(FingKitHostExePath, new[] {FingKitHostPipeNameForHost});
                
                return await fingKitHostStartResult
                    .OnSuccess(async (Process fingHostProcess) =>
                    {
                        using (fingHostProcess)
                        {
                            await fingKitProxy.Connect();

                            // Only a successful discovery is posted, and its raw JSON string is
                            // what goes to the server.
                            return await RunScanWorkflow(fingKitProxy)
                                .OnSuccess((FingKitResult discoveryResult) =>
                                    _serverApi.PostNetworkDiscovery(discoveryResult.ResultJsonStr));
                        }
                    });
            }
        }

        private static Task<Result<FingKitResult>> RunScanWorkflow(FingKitProxy fingKitProxy)
        {
            return fingKitProxy.ValidateLicenseKey(FingLicenseKey, "")
                .OnSuccess(async _ => await fingKitProxy.GetNetworkInterfaces())
                .OnSuccess(async networkInterfaces =>
                {
                    Log.Information("Network interfaces: {@networkInterfaces}", networkInterfaces);

                    // Picks the first interface with a gateway address, or null when none has one.
                    // The discovery is limited to 2 minutes, passed as 120000 milliseconds.
                    var fingKitConfiguration = new FingKitConfiguration(
                        networkInterfaces.Result.NetworkInfos
                            .Where(c => !string.IsNullOrEmpty(c.GatewayAddress))
                            .Select(c => c.Name)
                            .FirstOrDefault(),
                        (int) TimeSpan.FromMinutes(2).TotalMilliseconds,
                        1);
                    return await fingKitProxy.Discover(fingKitConfiguration);
                })
                .OnFailure((string discoveryError) =>
                {
                    // Logs the failure message; the failed result still flows back to the caller.
                    Log.Error("Discovery failed: {error}", discoveryError);
                });
        }

    }
}
