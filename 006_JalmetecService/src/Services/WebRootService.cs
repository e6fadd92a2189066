/*
 * Installs an antivirus agent when the device's options call for it, and reports on it.
 * InstallIfNeeded reads the enabled flag and key from device option storage and stops early if the
 * product is already present, found either by display name or by running process. Otherwise it
 * downloads the installer into the program-data bin folder, runs it silently with the key, and
 * reports the two registry machine IDs through the direct API. DetectInstalled reuses the same
 * installed-program check and registry lookups to build an Antivirus model. Both paths get the IDs
 * from GetInstanceAndDeviceMID, which fails as a whole if either read fails.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CSharpFunctionalExtensions;
using Flurl.Http;
using Jalmetec.Service.Services.Api;
using Microsoft.Win32;
using ZenveVia.Common.Tools;
using Serilog;

namespace Jalmetec.Service.Services
{
    public class WebRootService: IWebRootService
    {
        private readonly IStorageService _storageService;
        private readonly IExeRunner _exeRunner;
        private readonly IInstalledProgramsService _installedProgramsService;
        private readonly IBrinefenDirectApi _brinefenDirectApi;
        private readonly ICommonRegistryService _commonRegistryService;
        private readonly IProcessService _processService;

        private const string WebRootInstallerUrl = "https://anywhere.webrootcloudav.com/zerol/wsasme.exe";
        private const string WebRootProgramDisplayName = "Webroot SecureAnywhere";
        /// <summary>
        /// Matched against running process names, so a running agent counts as installed even when
        /// no installed-program entry with the display name is found.
        /// </summary>
        private const string WebRootProcessName = "WRSA";
        private const string WebRootAutoUninstallPassword = "<UNINSTALL_PASSWORD>";
        
        public WebRootService(
            IStorageService storageService,
            IExeRunner exeRunner,
            IInstalledProgramsService installedProgramsService, 
            IBrinefenDirectApi brinefenDirectApi,
            ICommonRegistryService commonRegistryService,
            IProcessService processService)
        {
            _storageService = storageService;
            _exeRunner = exeRunner;
            _installedProgramsService = installedProgramsService;
            _brinefenDirectApi = brinefenDirectApi;
            _commonRegistryService = commonRegistryService;
            _processService = processService;
        }

        public async Task<Result> InstallIfNeeded()
        {
            // This product build returns success before any storage read, so the caller cannot
            // tell it apart from a completed check.
            if (ProductNameProvider.Instanse.IsJalmetec)
            {
                Log.Debug("WebRoot integration disabled for Jalmetec");
                return Result.Ok();
            }
            
            // Inside the lambda, the early returns end it normally. Download errors and the
            // exception thrown on installer failure leave it abnormally, and ResultExt.TryAsync
            // decides what Result that becomes.
            return await ResultExt.TryAsync(async () =>
            {
                Log.Debug("WebRoot InstallIfNeeded");

                // A missing (null) flag counts as disabled.
                var webRootEnabled = _storageService.Device.BrinefenOptionStorage.WebRootEnabled ?? false;
                var webRootKey = _storageService.Device.BrinefenOptionStorage.WebRootKey;

                if (!webRootEnabled)
                {
                    Log.Debug("WebRoot is not enabled");
                    return;
                }
                
                // The key is needed both as an installer switch and as the download file name, so
                // a blank key ends the lambda here after an error log.
                if (string.IsNullOrWhiteSpace(webRootKey))
                {
                    Log.Error("WebRoot enabled, but key is empty");
                    return;
                }

                // Either signal is enough to skip. GetValueOrDefault(false) turns a failed lookup
                // into "not installed" or "not running", so an error in either check leads toward
                // an install attempt.
                var isProgramInstalled = _installedProgramsService.IsProgramInstalled(WebRootProgramDisplayName)
                    .GetValueOrDefault(false);
                var isWebRootServiceRunning = _processService.IsProcessRunning(WebRootProcessName).GetValueOrDefault(false);
                
                if (isProgramInstalled || isWebRootServiceRunning)
                {
                    Log.Debug("WebRoot is enabled, but already installed");
                    return;
                }
                
                Log.Debug("WebRoot is enabled and not installed, let's download it...");
                
                var dlDir = PathUtils.ToProgramDataPath("bin");
                // The file is named after the key: key ABC123 gives ABC123.exe in the bin folder.
                // The path returned by DownloadFileAsync, not this name, is what gets executed.
                var dlFileName = webRootKey + ".exe";
                var dlFilePath = await WebRootInstallerUrl.DownloadFileAsync(dlDir, dlFileName);
                
                Log.Debug("WebRoot is downloaded, let's install it...");
                // Each element is one installer switch; the key and the uninstall password
                // constant are interpolated into theirs.
                var installArguments = new[]
                {
                    $"/key={webRootKey}",
                    "/silent",
                    $"/lockautouninstall={WebRootAutoUninstallPassword}",
                    "/exeshowaddremove"
                };
                var installResult = _exeRunner.Run(dlFilePath, installArguments, TimeSpan.FromMinutes(30));
                
                // Throwing rather than returning ends the lambda abnormally, so the success
                // notification below is never sent for a failed install.
                if (installResult.IsFailure)
                {
                    Log.Error("WebRoot installation failed, output: {@output}", installResult.Error);
                    throw new Exception("WebRoot installation failed");
                }
                
                Log.Information("WebRoot installation completed successfully");

                // If the registry lookup failed, the deconstructed value is the default tuple and
                // both IDs are null. The notification is still sent, with empty strings in their
                // place.
                var (_, _, (instanceMID, deviceMID)) = GetInstanceAndDeviceMID();
                
                await _brinefenDirectApi.SendWebRootSuccessfulInstall(instanceMID ?? "", deviceMID ?? "");
            }, false, nameof(InstallIfNeeded));
        }

        /// <summary>
        /// Succeeds in both cases. It gives (false, null) when the display name is not found or the
        /// lookup fails. Otherwise it gives (true, model), and the model's IDs may be null if the
        /// registry read failed.
        /// </summary>
        public Result<(bool installed, Jalmetec.Contracts.Models.SystemInfo.Antivirus antivirus)> DetectInstalled()
        {
            var isInstalled = _installedProgramsService.IsProgramInstalled(WebRootProgramDisplayName)
                .GetValueOrDefault(false);
            
            if (!isInstalled)
                return Result.Ok<(bool installed, Jalmetec.Contracts.Models.SystemInfo.Antivirus antivirus)>((false, null));
                
            var (_, _, (instanceMID, deviceMID)) = GetInstanceAndDeviceMID();
            
            var model = new Jalmetec.Contracts.Models.SystemInfo.Antivirus(WebRootProgramDisplayName)
            {
                MachineId = deviceMID,
                InstanceId = instanceMID
            };
            
            return Result.Ok<(bool installed, Jalmetec.Contracts.Models.SystemInfo.Antivirus antivirus)>((true, model));
        }

        /// <summary>
        /// Both reads run regardless of the first outcome, so one log line can report both errors.
        /// A failure in either discards both values.
        /// </summary>
        private Result<(string instanceMID, string deviceMID)> GetInstanceAndDeviceMID()
        {
            var (_, instanceMIDFailure, instanceMID, instanceMIDError) = GetInstanceMID();
            var (_, deviceMIDFailure, deviceMID, deviceMIDError) = GetDeviceMID();

            if (instanceMIDFailure || deviceMIDFailure)
            {
                // Only a failing side's error text is logged; the other slot gets an empty string.
                Log.Error("Can't get instanceMID or deviceMID from registry, instanceMID error: {instanceMIDError}, deviceMID error: {deviceMIDError}", instanceMIDFailure ? instanceMIDError : "", deviceMIDFailure ? deviceMIDError : "");
                
                return Result.Fail<(string, string)>("Can't get WebRoot data");
            }
            
            return Result.Ok<(string, string)>((instanceMID, deviceMID));
        }

        private Result<string> GetInstanceMID()
        {
            // Both IDs live under the same key in the 32-bit registry view of HKLM, so on 64-bit
            // Windows the read goes through WOW6432Node redirection.
            var keyName = @"SOFTWARE\WRData\Status";
            var valueName = "InstanceMID";
                
            return _commonRegistryService.GetString(RegistryHive.LocalMachine, RegistryView.Registry32, keyName, valueName);
        }

        private Result<string> GetDeviceMID()
        {
            var keyName = @"SOFTWARE\WRData\Status";
            var valueName = "DeviceMID";
                
            return _commonRegistryService.GetString(RegistryHive.LocalMachine, RegistryView.Registry32, keyName, valueName);
        }
    }
}
