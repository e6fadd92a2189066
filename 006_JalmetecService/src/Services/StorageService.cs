/*
 * Keeps the agent's local state in memory and mirrors most of it to the registry through
 * RegistryHandler and IBrinefenRegistryService. That state is settings, shop, device, ping checks,
 * remote applications, and the antivirus and patch settings. Shop, device, ping checks and remote
 * applications load lazily from the registry on first access. The antivirus and patch settings
 * live only in memory and stay null until Update supplies them. Update is the main write path: it
 * overlays incoming values on the cache, saves ping checks, device, shop and remote applications
 * in that order, then logs the result. Only the device field is guarded by a lock.
 */
using CSharpFunctionalExtensions;
using Jalmetec.Contracts.Models;
using PeltaVio;
using Microsoft.Win32;
using Newtonsoft.Json;
using ZenveVia.Common.Tools;
using Serilog;
using System;
using System.Linq;

namespace Jalmetec.Service.Services
{
    public class StorageService : IStorageService
    {
        /// <summary>
        /// Replaced as a whole by UpdateSettings and never written to the registry here.
        /// </summary>
        private Settings _settings;
        private readonly IBrinefenRegistryService _brinefenRegistryService;
        /// <summary>
        /// Null until the first Device read loads it from the registry.
        /// </summary>
        private Device device;
        private RemoteApplication[] remoteApplications;
        private Shop shop;
        /// <summary>
        /// This field and the two antivirus and Windows patch fields below have no registry load.
        /// They stay null until an Update call passes a value of the matching concrete type.
        /// </summary>
        private PatchManagementSettings patchManagementSettings;
        private ManagedAntiVirusSettings managedAntiVirusSettings;
        private WindowsPatchManagementSettings windowsPatchManagementSettings;
        private PingCheck[] pingChecks;

        public StorageService(Settings settings, IBrinefenRegistryService brinefenRegistryService)
        {
            _settings = settings;
            _brinefenRegistryService = brinefenRegistryService;
        }

        /// <summary>
        /// Static instance that SyncronizeService reads the device UUID from. Nothing in this class
        /// assigns it.
        /// </summary>
        public static StorageService Current { get; set; }

        public ISettings Settings
        {
            get { return _settings; }
        }

        public Shop Shop
        {
            // Has no lock. LoadShop rethrows on failure, so shop stays null and the next read
            // tries the registry again.
            get { return shop ?? (shop = LoadShop()); }
        }

        private readonly object deviceLock = new object();

        public Device Device
        {
            get
            {
                // The lock makes concurrent first reads load the device only once. If LoadDevice
                // throws, device stays null and a later read retries.
                lock (deviceLock)
                {
                    if (device != null)
                    {
                        return device;
                    }

                    device = LoadDevice(_brinefenRegistryService);
                    return device;
                }
            }
            // A null value is ignored, so the cached device can't be cleared through this setter.
            private set
            {
                lock (deviceLock)
                {
                    if (value != null)
                    {
                        device = value;
                    }
                }
            }
        }

        public PingCheck[] PingChecks
        {
            // Loads only once, because LoadPingChecks returns an empty array rather than null on a
            // missing key or an error.
            get { return pingChecks ?? (pingChecks = LoadPingChecks()); }
        }

        public IManagedAntiVirusSettings ManagedAntiVirusSettings
        {
            get { return managedAntiVirusSettings; }
        }

        public IWindowsPatchManagementSettings WindowsPatchManagementSettings
        {
            get { return windowsPatchManagementSettings; }
        }

        public IPatchManagementSettings PatchManagementSettings
        {
            get { return patchManagementSettings; }
        }

        public RemoteApplication[] RemoteApplications
        {
            get
            {
                if (remoteApplications != null)
                {
                    return remoteApplications;
                }

                // The returned Result is ignored. On failure the field stays null, this getter
                // returns null, and the next read asks the registry service again.
                LoadRemoteApplications(_brinefenRegistryService);
                return remoteApplications;
            }
        }

        /// <summary>
        /// Edits the cached device in place, taking the lock separately on each Device read, then
        /// rewrites the whole device. SaveDevice rethrows, so a registry failure reaches the caller
        /// after the in-memory values have already changed.
        /// </summary>
        public void UpdateCustomerContracts(string name, string email, string phoneNumber)
        {
            Device.CustomerName = name;
            Device.CustomerEmail = email;
            Device.CustomerPhoneNumber = phoneNumber;

            SaveDevice(_brinefenRegistryService, Device);
        }

        /// <summary>
        /// Swaps the reference only; nothing is persisted.
        /// </summary>
        public void UpdateSettings(Settings newSettings)
        {
            _settings = newSettings;
        }

        /// <summary>
        /// Null arguments keep the current value. The AV and patch settings are kept only when they
        /// are the concrete types, since an interface value of another type casts to null. Device
        /// is merged before saving, so SaveDevice and the Brinefen tray mapping see the merged
        /// values.
        /// </summary>
        public void Update(Shop newShop = null, Device newDevice = null,
            IManagedAntiVirusSettings newManagedAntiVirusSettings = null,
            IPatchManagementSettings newPatchManagementSettings = null,
            IWindowsPatchManagementSettings newWindowsPatchManagementSettings = null,
            PingCheck[] newPingChecks = null,
            RemoteApplication[] newRemoteApplications = null)
        {

            // A non-null shop replaces the cached one entirely; it is not merged field by field.
            shop = newShop ?? shop;
            // Reading Device first loads it from the registry if needed, so the merge always has a
            // base to work on.
            Device = Device.MergeWith(newDevice);
            managedAntiVirusSettings = (newManagedAntiVirusSettings as ManagedAntiVirusSettings) ?? managedAntiVirusSettings;
            patchManagementSettings = (newPatchManagementSettings as PatchManagementSettings) ?? patchManagementSettings;
            windowsPatchManagementSettings =
                (newWindowsPatchManagementSettings as WindowsPatchManagementSettings) ??
                windowsPatchManagementSettings;
            // ToArray stores a copy, so later changes the caller makes to its array don't reach
            // the cache.
            pingChecks = newPingChecks?.ToArray() ?? pingChecks;

            // Every cached field is already updated before these saves run. SaveSystemCheckers
            // swallows its errors, but SaveDevice and SaveShop rethrow. A failed device write
            // therefore skips the shop and remote-app saves and the logs below.
            SaveSystemCheckers();
            SaveDevice(_brinefenRegistryService, Device);
            // Reads through the Shop property, which loads from the registry first if no shop was
            // cached or passed in.
            SaveShop();
            // Runs after the device merge because the Brinefen branch reads
            // Device.BrinefenOptionStorage and Device.Uuid.
            UpdateAndSaveRemoteApplications(_brinefenRegistryService, newRemoteApplications);

            Log.Information("LocalStorageUpdated. Shop: " + JsonConvert.SerializeObject(shop, Formatting.Indented));
            Log.Information("LocalStorageUpdated. Device: " + JsonConvert.SerializeObject(Device, Formatting.Indented));
            Log.Information("LocalStorageUpdated. managedAntiVirusSettings: " + JsonConvert.SerializeObject(managedAntiVirusSettings, Formatting.Indented));
            Log.Information("LocalStorageUpdated. patchManagementSettings: " + JsonConvert.SerializeObject(patchManagementSettings));
            Log.Information("LocalStorageUpdated. windowsPatchManagementSettings: " + JsonConvert.SerializeObject(windowsPatchManagementSettings, Formatting.Indented));
            Log.Information("LocalStorageUpdated. remoteApplications: " + JsonConvert.SerializeObject(remoteApplications, Formatting.Indented));
        }

        /// <summary>
        /// For Brinefen, an explicit device flag overrides the shop code: false gives "", true
        /// gives the device code. With no flag, or for any other product, the shop code is used.
        /// </summary>
        public string UninstallCode
        {
            get
            {
                if (ProductNameProvider.Instanse.Name == "Brinefen")
                {
                    if (Device.BrinefenOptionStorage.UninstallCodeEnabled.HasValue)
                    {
                        if (!Device.BrinefenOptionStorage.UninstallCodeEnabled.Value)
                        {
                            return "";
                        }
                        else
                        {
                            return Device.BrinefenOptionStorage.UninstallCode;
                        }
                    }
                    else
                    {
                        return Shop.UninstallCode;
                    }
                }
                else
                {
                    return Shop.UninstallCode;
                }
            }
        }

        /// <summary>
        /// Writes the whole array as one JSON string, and errors are dropped without logging. A
        /// null pingChecks is written as "null", which LoadPingChecks later turns into an empty
        /// array.
        /// </summary>
        public void SaveSystemCheckers()
        {
            try
            {
                RegistryHandler.write_key("ping_checks", JsonConvert.SerializeObject(pingChecks), RegistryValueKind.String);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A null device logs a warning and returns normally. Any other failure is logged and
        /// rethrown to the caller.
        /// </summary>
        private static void SaveDevice(IBrinefenRegistryService brinefenRegistryService, Device deviceToSave)
        {
            try
            {
                if (deviceToSave == null)
                {
                    Log.Warning("Can't save undefined device.");
                    return;
                }

                RegistryHandler.write_key("install_date", deviceToSave.InstallDate, RegistryValueKind.String);
                RegistryHandler.write_key("language", deviceToSave.Language, RegistryValueKind.String);
                RegistryHandler.write_key("OwnerName", deviceToSave.CustomerName, RegistryValueKind.String);
                RegistryHandler.write_key("OwnerContact", deviceToSave.CustomerEmail, RegistryValueKind.String);
                RegistryHandler.write_key("OwnerPhone", deviceToSave.CustomerPhoneNumber, RegistryValueKind.String);
                // Stored as decimal text so LoadDevice can read it back with Convert.ToInt32.
                RegistryHandler.write_key("timer_val", deviceToSave.TimeTriggerInterval.ToString(), RegistryValueKind.String);

                // The computer UUID is written only when the registry value is empty or can't be
                // read. A non-empty registry value is never overwritten from here.
                if (!string.IsNullOrWhiteSpace(deviceToSave.ComputerUuid))
                {
                    brinefenRegistryService.GetComputerUuid()
                        .OnSuccess(computerUuid =>
                        {
                            if (!string.IsNullOrWhiteSpace(computerUuid))
                            {
                                Log.Debug("computer_uuid is not empty while saving device, let's leave it as it is");
                            }
                            else
                            {
                                Log.Error("computer_uuid is null or empty while saving device, let's save it");
                                brinefenRegistryService.SetComputerUuid(deviceToSave.ComputerUuid);
                            }
                        })
                        .OnFailure(error =>
                        {
                            // An unreadable value is treated like an empty one and overwritten.
                            Log.Error("Failed to get computer_uuid while saving device, let's try to override it");
                            brinefenRegistryService.SetComputerUuid(deviceToSave.ComputerUuid);
                        });
                }

                brinefenRegistryService.SetBrinefenOptions(deviceToSave.BrinefenOptionStorage);
                brinefenRegistryService.SetJalmetecOptions(deviceToSave.JalmetecOptionsStorage);
                // BrinefenOptionStorage must be non-null here; a null value throws, is logged and
                // rethrown.
                brinefenRegistryService.SetUninstallCode(deviceToSave.BrinefenOptionStorage.UninstallCodeEnabled, deviceToSave.BrinefenOptionStorage.UninstallCode);
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Error on save device");
                throw;
            }
        }

        /// <summary>
        /// Any failed registry service read leaves that property unset rather than failing the
        /// load. The uninstall code is written into BrinefenOptionStorage, so that storage must
        /// already have loaded, or setting the uninstall code throws.
        /// </summary>
        private static Device LoadDevice(IBrinefenRegistryService brinefenRegistryService)
        {
            try
            {
                Log.Debug("Loading device from registry...");

                // Missing keys fall back to these defaults: language "en" and timer "0". A
                // non-numeric timer_val makes Convert.ToInt32 throw; the error is logged and
                // rethrown, so the Device read fails.
                var newDevice = new Device
                {
                    InstallDate = RegistryHandler.read_key("install_date", ""),
                    Language = RegistryHandler.read_key("language", "en"),
                    CustomerName = RegistryHandler.read_key("OwnerName", ""),
                    CustomerEmail = RegistryHandler.read_key("OwnerContact", ""),
                    CustomerPhoneNumber = RegistryHandler.read_key("OwnerPhone", ""),
                    TimeTriggerInterval = Convert.ToInt32(RegistryHandler.read_key("timer_val", "0")),
                };

                // OnSuccess skips the assignment on failure, so that property keeps its default
                // instead of aborting the load.
                brinefenRegistryService.GetUuid().OnSuccess(uuid => newDevice.Uuid = uuid);
                brinefenRegistryService.GetComputerUuid().OnSuccess(computerUuid => newDevice.ComputerUuid = computerUuid);
                brinefenRegistryService.GetBrinefenOptions().OnSuccess(brinefenOptions => newDevice.BrinefenOptionStorage = brinefenOptions);
                brinefenRegistryService.GetJalmetecOptions().OnSuccess(jalmetecOptions => newDevice.JalmetecOptionsStorage = jalmetecOptions);
                brinefenRegistryService.GetUninstallCode()
                    .OnSuccess(uninstallCodeTuple =>
                    {
                        var (flag, uninstallCode) = uninstallCodeTuple;
                        newDevice.BrinefenOptionStorage.UninstallCodeEnabled = flag;
                        newDevice.BrinefenOptionStorage.UninstallCode = uninstallCode;
                    });

                Log.Information("Loaded device from registry: {@device}", newDevice);
                return newDevice;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error on load device");
                throw;
            }
        }

        /// <summary>
        /// Null text fields are written as empty strings, except the branding logo, branding icon
        /// and uninstall code, which are passed as they are. The keys match the ones LoadShop
        /// reads.
        /// </summary>
        private void SaveShop()
        {
            try
            {
                RegistryHandler.write_key("shop_city", Shop.CityAddress ?? string.Empty, RegistryValueKind.String);
                RegistryHandler.write_key("shop_street_address", Shop.StreetAddress ?? string.Empty, RegistryValueKind.String);
                RegistryHandler.write_key("shop_state", Shop.StateAddress ?? string.Empty, RegistryValueKind.String);
                RegistryHandler.write_key("shop_zip", Shop.ZipAddress ?? string.Empty, RegistryValueKind.String);
                RegistryHandler.write_key("shop_email", Shop.ContactEmail ?? string.Empty, RegistryValueKind.String);
                RegistryHandler.write_key("shop_phone", Shop.PhoneNumber ?? string.Empty, RegistryValueKind.String);
                RegistryHandler.write_key("shop_hours", Shop.OperatingHours ?? string.Empty, RegistryValueKind.String);
                RegistryHandler.write_key("shop_name", Shop.Name ?? string.Empty, RegistryValueKind.String);
                RegistryHandler.write_key("shop_subdomain", Shop.SubDomain ?? string.Empty, RegistryValueKind.String);
                RegistryHandler.write_key("branding_logo", Shop.BrandingLogo, RegistryValueKind.String);
                RegistryHandler.write_key("branding_icon", Shop.BrandingIcon, RegistryValueKind.String);
                RegistryHandler.write_key("uninstall_code", Shop.UninstallCode, RegistryValueKind.String);
                RegistryHandler.write_key("color_code", Shop.BrandingColor.ToString(), RegistryValueKind.String);
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Error in save shop locally");
                throw;
            }
        }

        /// <summary>
        /// Reads the keys SaveShop writes, with "" as the default for text and 4 for the colour
        /// code. A non-numeric color_code throws, and the error is logged and rethrown.
        /// </summary>
        private static Shop LoadShop()
        {
            try
            {
                return new Shop
                {
                    CityAddress = RegistryHandler.read_key("shop_city", ""),
                    StreetAddress = RegistryHandler.read_key("shop_street_address", ""),
                    StateAddress = RegistryHandler.read_key("shop_state", ""),
                    ZipAddress = RegistryHandler.read_key("shop_zip", ""),
                    ContactEmail = RegistryHandler.read_key("shop_email", ""),
                    PhoneNumber = RegistryHandler.read_key("shop_phone", ""),
                    OperatingHours = RegistryHandler.read_key("shop_hours", ""),
                    Name = RegistryHandler.read_key("shop_name", ""),
                    SubDomain = RegistryHandler.read_key("shop_subdomain", ""),
                    BrandingLogo = RegistryHandler.read_key("branding_logo", ""),
                    BrandingIcon = RegistryHandler.read_key("branding_icon", ""),
                    UninstallCode = RegistryHandler.read_key("uninstall_code", ""),
                    BrandingColor = Convert.ToInt32(RegistryHandler.read_key("color_code", "4")),
                };
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Error in save shop locally");
                throw;
            }
        }

        /// <summary>
        /// Never throws and never returns null. A stored "null" deserializes to null, ToArray then
        /// throws, and the catch returns an empty array.
        /// </summary>
        private static PingCheck[] LoadPingChecks()
        {
            try
            {
                var pingChecksEncoded = RegistryHandler.read_key("ping_checks", "");
                if (string.IsNullOrEmpty(pingChecksEncoded))
                {
                    return new PingCheck[0];
                }

                return JsonConvert.DeserializeObject<PingCheck[]>(pingChecksEncoded).ToArray();
            }
            catch (Exception exception)
            {
                Log.Error(exception, "cant' load ping check array");
            }

            return new PingCheck[0];
        }

        private Result LoadRemoteApplications(IBrinefenRegistryService brinefenRegistryService)
        {
            var remoteApplicationsResult = brinefenRegistryService.GetRemoteApps();
            // A null payload becomes an empty array, so the RemoteApplications getter doesn't ask
            // the registry again.
            return remoteApplicationsResult.OnSuccess(remoteApps => { remoteApplications = remoteApps ?? new RemoteApplication[0]; });
        }

        /// <summary>
        /// All errors are logged and swallowed, so a failure here never reaches Update's caller.
        /// </summary>
        private void UpdateAndSaveRemoteApplications(IBrinefenRegistryService brinefenRegistryService, RemoteApplication[] newRemoteApps)
        {
            try
            {
                // Jalmetec takes the server list only when one was sent. Brinefen always rebuilds
                // the list from the tray menu items and ignores newRemoteApps; the "{uuid}"
                // placeholder in each URL becomes the device UUID.
                if (ProductNameProvider.Instanse.IsJalmetec && newRemoteApps != null)
                {
                    foreach (var newRemoteApp in newRemoteApps)
                    {
                        // Called on each incoming item in place before the array is stored.
                        newRemoteApp.TryGuessType();
                    }
                    remoteApplications = newRemoteApps;
                }
                else if (ProductNameProvider.Instanse.IsBrinefen)
                {
                    // Null option storage or null menu items throw here. The catch then keeps the
                    // previous list, and SetRemoteApps is skipped. A URL of "a/{uuid}" with
                    // Device.Uuid "42" gives "a/42"; with a null Uuid the placeholder is removed,
                    // and a null URL gives "".
                    var remoteApplicationsFromBrinefen = Device.BrinefenOptionStorage.SystemTrayMenuItems
                        .Select(trayMenuItem =>
                            new RemoteApplication
                            {
                                Title = trayMenuItem.Title,
                                Application = (trayMenuItem.URL ?? "").Replace("{uuid}", Device.Uuid),
                                Type = trayMenuItem.MenuType,
                                RequestFormPolicy = trayMenuItem.ContactFormPolicy
                            }
                        )
                        .ToArray();

                    remoteApplications = remoteApplicationsFromBrinefen;
                }

                // Reads the field directly, not through the lazy getter, so a list never loaded
                // and not set above isn't written.
                if (remoteApplications != null)
                {
                    brinefenRegistryService.SetRemoteApps(remoteApplications);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error saving loading remote applications");
            }
        }
    }
}
