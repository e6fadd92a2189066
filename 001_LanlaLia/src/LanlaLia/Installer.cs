/*
 * Drives a whole installation run. It unpacks the packaged application into the install path and
 * registers the device with the cloud API. It writes device, owner and trigger settings to the
 * registry, posts add-on choices and system data, registers the service and applies shop branding.
 * Progress goes either to the console or to one progress form created on first use. The form
 * accessors keep one instance each in static fields. An exception escaping the install steps
 * removes the partly installed files before the method returns or rethrows.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using CSharpFunctionalExtensions;
using Jalmetec.Contracts.Models;
using LanlaLia;
using LanlaLia.Squirrel;
using LanlaLia.Utils;
using Jalmetec.Service.Services;
using Jalmetec.Tools;
using Jalmetec.Tools.Services;
using PeltaVio;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZenveVia.Common.Tools;
using ResultExtensions = CSharpFunctionalExtensions.ResultExtensions;
// ReSharper disable ArgumentsStyleStringLiteral
// ReSharper disable ArgumentsStyleRanges

namespace LanlaLia
{
    public static class Installer
    {
        /// <summary>
        /// Filled lazily by the Get methods and never reset, so later calls return the same form
        /// even when a different InstallationConfig is passed.
        /// </summary>
        private static frmJalmetecConfig _jalmetecConfig;
        private static frmTriggerConfig _triggerConfig;
        private static frmServices _serviceConfig;

        /// <summary>
        /// Created by install_progress on the first non-console message and reused afterwards; it
        /// stays null while every message goes to the console.
        /// </summary>
        public static frmProgress InstallStatus;

        /// <summary>
        ///     Singleton pattern for the main installer form
        /// </summary>
        public static frmJalmetecConfig GetFrmJalmetecConfig(InstallationConfig installationConfig)
        {
            return _jalmetecConfig ?? (_jalmetecConfig = new frmJalmetecConfig(installationConfig));
        }

        /// <summary>
        ///     Singleton pattern for the trigger configuration form
        /// </summary>
        public static frmTriggerConfig GetFrmTriggerConfig(InstallationConfig installationConfig)
        {
            return _triggerConfig ?? (_triggerConfig = new frmTriggerConfig(installationConfig));
        }

        /// <summary>
        ///     Singleton pattern for the services form
        /// </summary>
        public static frmServices GetFrmServices(InstallationConfig installationConfig)
        {
            return _serviceConfig ?? (_serviceConfig = new frmServices(installationConfig));
        }

        /// <summary>
        /// Returns 0 on success and 1 when a ShownErrorException ends the run; other exceptions are
        /// rethrown after cleanup. With NET462Installed set, a console run returns right after
        /// cleanup and a GUI run shows a reboot dialog; otherwise exit_installer ends the
        /// application message loop.
        /// </summary>
        public static int install_jalmetec(bool isConsoleMode, InstallationConfig installationConfig)
        {
            var baseInstallDir = installationConfig.InstallPath;


            // the installation path must be absolute
            if (!Path.IsPathRooted(baseInstallDir))
            {
                DebugHandler.ShowErrorAndCloseProcess(installationConfig.ConsoleMode, "Installation path should be absolute, not relative", "Installer" + installationConfig.IsMigration);
            }

            // do not open installer if service is installed. Note: this check should run before the service is actually installed and started,
            // this check is not for an update, but for if someone tries to install while jalmetec is already installed
            ExistingInstallationChecker.CheckServiceIsInstalled(installationConfig);

            try
            {
                // Resolved once up front so the same registry service writes both the computer
                // UUID and the device UUID.
                var brinefenRegistryServiceBase = InstallerDependencyResolver.BrinefenRegistryServiceLazy.Value;

                // update ui with download progress
                install_progress("Installing application files", installationConfig);

                // install everything with squirrel
                DebugHandler.write_debug($"Downloading nuget package to `{baseInstallDir}`");

                // Packaged content is looked up under the LanlaLia.Resources namespace. Every
                // message from the unpacker goes to the debug log, whatever its isError flag.
                var squirrel = new NewGenerationInstaller(
                    resourceNamespace: "LanlaLia.Resources",
                    logCb: (isError, message, details) => DebugHandler.write_debug($"{message}\r\n{details}"));
                squirrel.Unpack(downloadDirectory: baseInstallDir, installationConfig: installationConfig);
                // update ui with setup progress
                install_progress("Creating Device", installationConfig);

                // ==============  create the device object in the cloud and get settings
                var deviceCreateResult = DeviceCreator.CreateDevice(installationConfig);

                if (deviceCreateResult.IsFailure)
                {
                    // there is no reason to continue if we didn't get a uuid back
                    DebugHandler.ShowErrorAndThrow(installationConfig.ConsoleMode, "Error trying to create device. Please contact support for assistance.");
                }

                // Value throws on a failed Result, so a failure that reaches this line still ends
                // in the catch blocks below, with cleanup.
                var createDeviceResponse = deviceCreateResult.Value;

                // Writes the cloud's computer UUID only when the registry has none, keeping an
                // existing one.
                SaveComputerUuid(brinefenRegistryServiceBase, createDeviceResponse);

                // update ui with progress
                install_progress("Saving Device information", installationConfig);

                // save the device settings to the registry
                TriggersUtils.SaveTriggers(installationConfig);

                save_device_info(brinefenRegistryServiceBase, createDeviceResponse, installationConfig);

                // send user choices back
                sync_addons(createDeviceResponse, installationConfig);

                // update ui with progress
                install_progress("Saving Shop information", installationConfig);

                // get shop info
                Shop shop = get_shop_info(createDeviceResponse, installationConfig);

                // update ui with progress
                install_progress("Gathering system information", installationConfig);

                // Stored as MM/dd/yyyy with the invariant culture, so the format does not depend
                // on the machine's regional settings.
                RegistryHandler.write_key("install_date", DateTime.Now.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture));

                // Collects update status data for the new device's UUID and posts it to the
                // installation's API URL.
                WindowsUpdateHandler.post_wpm_status(WindowsUpdateHandler.gather_data(createDeviceResponse.Uuid, false), installationConfig.Url.ToString());

                // In migration mode, copies the last scan and report-upload dates from the
                // Jalmetec registry store to the Brinefen store.
                if (installationConfig.MigrationMode)
                {
                    TransferRegistryData(BrinefenRegistryService.GetJalmetecRegistryService(), BrinefenRegistryService.GetBrinefenRegistryService());
                }

                // update ui with progress
                install_progress("Register application files", installationConfig);

                // Any non-zero return code from service registration ends the install as an error.
                var registerServiceResult = squirrel.RegisterService();

                if (registerServiceResult != 0)
                {
                    DebugHandler.write_debug($"Error registering application files ({registerServiceResult})", DebugType.ERROR);
                    DebugHandler.ShowErrorAndThrow(installationConfig.ConsoleMode, "Error registering application files. Please contact support for assistance.");
                }

                // save tech icon and logo to appdata
                var branding = new BrandingService(shop.Name);
                // When the shop lookup failed, this is a new default Shop rather than the shop
                // from the server.
                branding.DownloadIconAndLogo(shop.BrandingIcon, shop.BrandingLogo);

                // The shortcut refresh applies only to the Jalmetec product and points at the
                // product-named folder inside the install path, for example <install
                // path>\Jalmetec.
                if (ProductNameProvider.Instanse.Name == "Jalmetec")
                {
                    branding.UpdateShortcut(Path.Combine(baseInstallDir, ProductNameProvider.Instanse.Name), false);
                }

                if (installationConfig.CustomerFacing)
                {
                    RegistryHandler.write_key("customer_install_success", "true");
                }

                // Sends an empty progress message once all steps are done.
                install_progress("", installationConfig);

                // With NET462Installed set, install files are removed, and then either the console
                // run returns or a reboot dialog is shown modally. Without it, exit_installer
                // cleans up and closes the application.
                if (installationConfig.NET462Installed)
                {
                    cleanup_files();

                    if (isConsoleMode)
                    {
                        return 0;
                    }

                    var dialog = new frmRebootRequired(installationConfig);
                    dialog.ShowDialog();
                }
                else
                {
                    exit_installer();
                }
            }
            catch (ShownErrorException ex)
            {
                // For ShownErrorException the run logs the error, removes the partial install and
                // kills this process and its children instead of rethrowing.
                DebugHandler.write_debug("Error installing jalmetec", DebugType.ERROR, ex);
                CleanupHelper.CleanupUnsuccessfulInstall(baseInstallDir);
                ProcessUtils.KillProcessTree(Process.GetCurrentProcess());
                return 1;
            }
            catch (Exception ex)
            {
                // Any other exception is logged and the partial install is removed. The original
                // exception is then rethrown to the caller, where Main logs it and returns 1.
                DebugHandler.write_debug("Error installing jalmetec", DebugType.ERROR, ex);

                CleanupHelper.CleanupUnsuccessfulInstall(baseInstallDir);
                throw;
            }

            return 0;
        }

        /// <summary>
        /// Each value is copied only when the read from the source store succeeds; a failed read
        /// leaves the target unchanged and raises no error here.
        /// </summary>
        internal static void TransferRegistryData(IBrinefenRegistryService jalmetecRegistryService, IBrinefenRegistryService brinefenRegistryService)
        {
            jalmetecRegistryService
                .GetEmsisoftLastScanDate()
                .OnSuccess(lastScanDate => brinefenRegistryService.SetEmsisoftLastScanDate(lastScanDate));

            jalmetecRegistryService
                .GetEmsisoftLastReportUploadDate()
                .OnSuccess(lastReportUploadDate => brinefenRegistryService.SetEmsisoftLastReportUploadDate(lastReportUploadDate));
        }

        private static void SaveComputerUuid(IBrinefenRegistryServiceBase brinefenRegistryServiceBase, CreateDeviceResponse createDeviceResponse)
        {
            var getComputerUuidResult = brinefenRegistryServiceBase.GetComputerUuid();

            // && binds tighter than ||, so this reads as (success with a blank value) or failure.
            // A stored whitespace value and a failed read both lead to writing the new UUID, while
            // any non-blank stored value is kept.
            if (getComputerUuidResult.IsSuccess && string.IsNullOrWhiteSpace(getComputerUuidResult.Value) || getComputerUuidResult.IsFailure)
            {
                brinefenRegistryServiceBase.SetComputerUuid(createDeviceResponse.ComputerUuid);
            }
        }

        private static void save_device_info(IBrinefenRegistryServiceBase brinefenRegistryServiceBase, CreateDeviceResponse createDeviceResponse, InstallationConfig installationConfig)
        {
            // Any exception stops the remaining writes and is only logged at Info level, so
            // installation continues with whatever was written. For example, a failure on
            // OwnerName leaves OwnerContact, OwnerPhone and language unwritten.
            try
            {
                brinefenRegistryServiceBase.SetUuid(createDeviceResponse.Uuid);
                RegistryHandler.write_key("CompName", installationConfig.CompanyName);
                RegistryHandler.write_key("OwnerName", installationConfig.CustomerName);
                RegistryHandler.write_key("OwnerContact", installationConfig.CustomerEmail);
                RegistryHandler.write_key("OwnerPhone", installationConfig.CustomerPhone);
                RegistryHandler.write_key("language", installationConfig.Language);
            }
            catch (Exception ex)
            {
                DebugHandler.write_debug("Error saving device settings: " + ex.Message, DebugType.Info);
            }
        }

        /// <summary>
        /// Calls sync_device with the new device UUID and deserializes the shop token from the
        /// response. A failed request or an exception is logged and yields a new Shop instead of
        /// stopping the install.
        /// </summary>
        public static Shop get_shop_info(CreateDeviceResponse createDeviceResponse, InstallationConfig installationConfig)
        {
            try
            {
                var result = WebSync.http_get($"{installationConfig.Url}/device_api/sync_device", "device_uuid=" + createDeviceResponse.Uuid);

                if (result)
                {
                    string jsonStr = WebSync.readToken("shop", "");

                    return JsonConvert.DeserializeObject<Shop>(jsonStr);
                }

                DebugHandler.write_debug("Error getting shop info, moving on", DebugType.Info);
            }
            catch (Exception ex)
            {
                DebugHandler.write_debug("Error saving shop settings: " + ex.Message, DebugType.Info);
            }

            return new Shop();
        }

        /// <summary>
        /// Uses the same fallback as get_shop_info. Here the shop is looked up by the
        /// installation's API key through sync_shop, and the whole stored response body is
        /// deserialized rather than one token.
        /// </summary>
        public static Shop get_shop_info_via_key(InstallationConfig installationConfig)
        {
            try
            {
                var result = WebSync.http_get($"{installationConfig.Url}/device_api/sync_shop", "shop_api_key=" + installationConfig.ApiKey);

                if (result)
                {
                    return JsonConvert.DeserializeObject<Shop>(WebSync.json_reponse);
                }

                DebugHandler.write_debug("Error getting shop info, moving on", DebugType.Info);
            }
            catch (Exception ex)
            {
                DebugHandler.write_debug("Error saving shop settings: " + ex.Message, DebugType.Info);
            }

            return new Shop();
        }

        /// <summary>
        /// Builds a body such as {"device_uuid": uuid, "monitoring": {"monitoring": bool, "pm":
        /// bool}, "managed_av": {"enabled": bool, "license": key}} and PUTs it to the add-on
        /// endpoint; errors are only logged.
        /// </summary>
        private static void sync_addons(CreateDeviceResponse createDeviceResponse, InstallationConfig installationConfig)
        {
            try
            {
                var jsonObj = new JObject {["device_uuid"] = createDeviceResponse.Uuid};

                var monitoring = new JObject
                {
                    ["monitoring"] = installationConfig.Monitoring,
                    ["pm"] = installationConfig.PatchManagement
                };


                var manageAv = new JObject
                {
                    ["enabled"] = installationConfig.MAV,
                    ["license"] = installationConfig.EmsisoftKey
                };

                jsonObj["monitoring"] = monitoring;
                jsonObj["managed_av"] = manageAv;

                WebSync.http_put($"{installationConfig.Url}/device_api/device/addon", jsonObj.ToString());
            }
            catch (Exception ex)
            {
                DebugHandler.write_debug("Error posting addon settings: " + ex.Message, DebugType.Info);
            }
        }

        public static void cleanup_files()
        {
            try
            {
                // The InstallData folder sits next to the running executable; BaseDirectory ends
                // with a separator, so plain concatenation forms the path. The recursive delete
                // removes all its contents, and a failure is logged, not thrown.
                if (Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "InstallData"))
                {
                    Directory.Delete(AppDomain.CurrentDomain.BaseDirectory + "InstallData", true);
                }
            }
            catch (Exception ex)
            {
                DebugHandler.write_debug("Error cleaning up install files: " + ex.Message, DebugType.Info);
            }
        }


        public static void exit_installer()
        {
            try
            {
                cleanup_files();
                // Application.Exit closes the forms and ends running message loops, such as the
                // one Main starts with Application.Run.
                Application.Exit();
            }
            catch (Exception ex)
            {
                DebugHandler.write_debug("Error exiting: " + ex.Message, DebugType.Info);
            }
        }

        private static void install_progress(string msg, InstallationConfig installationConfig)
        {
            try
            {
                // Console mode writes to standard output and never creates the form. Otherwise the
                // first call creates and shows the shared progress form, and every call updates
                // its text. Errors are logged so that a progress failure does not abort the
                // install.
                if (installationConfig.ConsoleMode)
                {
                    Console.WriteLine(msg);
                }
                else
                {
                    if (InstallStatus == null)
                    {
                        InstallStatus = new frmProgress(installationConfig);
                        InstallStatus.Show();
                    }

                    InstallStatus.set_message(msg);
                }
            }
            catch (Exception ex)
            {
                DebugHandler.write_debug("error updating install progress: " + ex.Message, DebugType.Info);
            }
        }
    }
}
