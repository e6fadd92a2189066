/*
 * Installs or removes the Splashtop Streamer agent according to SplashtopOptions, and reports its
 * SUUID to the server as an asset field. Install does nothing when disabled. If the Windows
 * service is already running, it only re-sends the SUUID. Otherwise it validates the URL and
 * deploy code, downloads and silently runs the installer, sets a registry flag marking the install
 * as ours, waits, and sends the SUUID. Uninstall acts only when disabled and that flag reads true.
 * The flag links the two paths, and CheckIfAlreadyRunning writes it as false for a running service
 * whose flag is false or unreadable.
 */
using System;
using System.Threading;
using Jalmetec.Contracts;
using Jalmetec.Contracts.Models;
using Jalmetec.Service.Services.Api;
using Jalmetec.Tools;
using Microsoft.Win32;
using ZenveVia.Common.Tools;
using ZenveVia.Common.Tools.Logging;
using static ZenveVia.Common.Tools.ProcessUtils;
using System.Threading.Tasks;
using CSharpFunctionalExtensions;
using Serilog;

namespace Jalmetec.Service.Services
{
    public class SplashtopService : ISplashtopService, IInstallationComponent<SplashtopOptions, SplashtopOptions>
    {
        private readonly ITempDownloadService _tempDownloadService;
        private readonly IExeRunner _exeRunner;
        private readonly ICommonRegistryService _commonRegistryService;
        private readonly IServerApi _serverApi;
        private readonly IWinServiceService _winServiceService;
        private readonly IInstalledProgramsService _installedProgramsService;
        private readonly IBrinefenRegistryService _brinefenRegistryService;
        private readonly ITimeSpanProvider _timeSpanProvider;

        /// <summary>
        /// Windows service name checked by CheckIfAlreadyRunning to detect an existing, running
        /// agent.
        /// </summary>
        private const string SplashtopServiceName = "SplashtopRemoteService";

        /// <summary>
        /// Installed-program name used to look up the uninstall command.
        /// </summary>
        private const string SplashtopProgramName = @"Splashtop Streamer";

        public SplashtopService(
            ITempDownloadService tempDownloadService,
            IExeRunner exeRunner,
            ICommonRegistryService commonRegistryService,
            IServerApi serverApi,
            IWinServiceService winServiceService,
            IInstalledProgramsService installedProgramsService,
            IBrinefenRegistryService brinefenRegistryService,
            ITimeSpanProvider timeSpanProvider)
        {
            _tempDownloadService = tempDownloadService;
            _exeRunner = exeRunner;
            _commonRegistryService = commonRegistryService;
            _serverApi = serverApi;
            _winServiceService = winServiceService;
            _installedProgramsService = installedProgramsService;
            _brinefenRegistryService = brinefenRegistryService;
            _timeSpanProvider = timeSpanProvider;
        }

        public async Task<Result> Install(SplashtopOptions? splashtopOptions)
        {
            using var l = LogScope.Push("SplashtopService.Install");

            // Null options and IsInstall false or null all count as disabled and return success
            // without doing anything.
            if (splashtopOptions?.IsInstall != true)
            {
                Log.Debug("Not enabled, bailing");
                return Result.Ok();
            }

            // A failed check becomes false through GetValueOrDefault, so an error while querying
            // the service leads to an install attempt.
            if (CheckIfAlreadyRunning().GetValueOrDefault(false))
            {
                Log.Debug("Already running, but let's try to send SUUID");
                // The result of SendSUUID is not inspected, so this path returns success whatever
                // the server update did.
                await SendSUUID();

                Log.Debug("Already running, bailing");
                return Result.Ok();
            }

            return await CheckOptions(splashtopOptions)
                .OnSuccess(async installerUrlAndDeployCode =>
                {
                    var (installerUrl, deployCode) = installerUrlAndDeployCode;

                    return await _Install(installerUrl, deployCode);
                })
                .OnFailure(error => Log.Error(error));
        }

        /// <summary>
        /// All work here is synchronous; the Result is only wrapped in a completed Task.
        /// </summary>
        public Task<Result> Uninstall(SplashtopOptions? splashtopOptions)
        {
            using var l = LogScope.Push("SplashtopService.Uninstall");

            // Only an explicit true counts as enabled, so null options continue into the uninstall
            // checks.
            if (splashtopOptions?.IsInstall == true)
            {
                Log.Debug("Splashtop is enabled, bailing");
                return Task.FromResult(Result.Ok());
            }

            var result = _brinefenRegistryService.GetOurSplashtopInstallFlag();
            
            if (result.IsSuccess && !result.Value)
            {
                Log.Debug("Splashtop is installed, but not by us, bailing");
                return Task.FromResult(Result.Ok());
            }

            // A flag that cannot be read is treated like "not ours", so nothing is removed without
            // the flag saying true.
            if (result.IsFailure)
            {
                Log.Debug("We don't know if splashtop is installed, but it wasn't installed by us so bailing");
                return Task.FromResult(Result.Ok());
            }

            // Failure to find the uninstaller becomes the returned failure. Otherwise the
            // uninstall string runs with quiet and no-restart switches for up to 30 minutes, and
            // any failure output lines are logged.
            return Task.FromResult<Result>(_installedProgramsService.GetUninstaller(SplashtopProgramName)
                .OnSuccess(uninstallString =>
                    _exeRunner.Run(uninstallString, new[] { "/qn", "/norestart" }, TimeSpan.FromMinutes(30))
                        .OnFailure(lines => Log.Error("Error uninstalling Splashtop.  Lines: {lines}", lines))));
        }

        /// <summary>
        /// Yields true only when the service is both installed and running. In that case a flag
        /// that is false or unreadable is written as false, so Uninstall will later leave this copy
        /// alone.
        /// </summary>
        private Result<bool> CheckIfAlreadyRunning()
        {
            return _winServiceService.IsInstalled(SplashtopServiceName)
                .OnSuccessAndTrue(() => _winServiceService.IsRunning(SplashtopServiceName))
                .OnSuccessAndTrue(() =>
                {
                    _brinefenRegistryService.GetOurSplashtopInstallFlag().OnSuccessAndFalseOrFailure(() => _brinefenRegistryService.SetOurSplashtopInstallFlag(false));
                })
                .OnFailure(error => Log.Warning($"Error while checking if Splashtop is already running: {error}"));
        }

        private static Result<(string InstallerUrl, string DeployCode)> CheckOptions(
            SplashtopOptions? splashtopOptions)
        {
            // When options are null, the first test is already true, so the second test never
            // dereferences them.
            if (string.IsNullOrWhiteSpace(splashtopOptions?.InstallerUrl) ||
                string.IsNullOrWhiteSpace(splashtopOptions.DeployCode))
            {
                return Result.Fail<(string InstallerUrl, string DeployCode)>(
                    "Enabled, but installer url or deploy code is empty, bailing");
            }

            Log.Verbose("Options are valid");

            return Result.Ok((splashtopOptions.InstallerUrl, splashtopOptions.DeployCode));
        }

        /// <summary>
        /// The steps run in order and each one runs only if the previous one succeeded: download,
        /// install, set the ownership flag, wait, and send the SUUID.
        /// </summary>
        private Task<Result> _Install(string installerUrl, string deployCode)
        {
            return _tempDownloadService.DownloadIntoTempFile(installerUrl)
                .OnSuccess(installerTempFile =>
                {
                    // The temp installer file is disposed as soon as the installer returns, before
                    // the later steps run.
                    using (installerTempFile)
                    {
                        // The deploy code is passed inside a single comma-separated argument
                        // together with the confirm_d and hidewindow settings.
                        var args = new[]
                        {
                            "prevercheck", "/s", "/i", $"dcode={deployCode},confirm_d=0,hidewindow=1"
                        };

                        Log.Debug("Running {installer} with {args}...", installerTempFile.TempFilePath, args);

                        return _exeRunner.Run(
                            installerTempFile.TempFilePath,
                            args,
                            TimeSpan.FromMinutes(30));
                    }
                })
                .OnSuccess((_) => { _brinefenRegistryService.SetOurSplashtopInstallFlag(true); })
                .OnSuccess((_) =>
                {
                    Log.Verbose("Apparently SUUID doesn't appear right after installation, so let's wait a bit");

                    // This blocks the thread instead of awaiting, for whatever duration
                    // _timeSpanProvider returns for 30 seconds.
                    Thread.Sleep(
                        _timeSpanProvider.FromSeconds(30));

                    // Unlike the already-running path in Install, a failure here becomes the
                    // result of the whole install.
                    return SendSUUID();
                });
        }
        
        private async Task<Result> SendSUUID()
        {
            using var l = LogScope.Push("SendSUUID");

            Log.Debug("Getting SUUID from registry...");

            // Reads the value through the 32-bit registry view, which on 64-bit Windows is the
            // WOW6432Node branch.
            return await _commonRegistryService.GetString(RegistryHive.LocalMachine, RegistryView.Registry32,
                    @"SOFTWARE\Splashtop Inc.\Splashtop Remote Server",
                    @"SUUID",
                    false)
                .OnSuccess(async splashtopUuid =>
                {
                    // A blank SUUID ends the step with success and no server call, so the asset
                    // field keeps its earlier value.
                    if (splashtopUuid.IsNullOrWhiteSpace())
                    {
                        Log.Warning("SUUID is empty, baling");
                        return;
                    }

                    //assign this to Splashtop UUID
                    Log.Debug("Setting asset field...");

                    await _serverApi.SetAssetField("Splashtop UUID", splashtopUuid);
                });
        }
    }
}
