using System;
using Jalmetec.Contracts.Models;
using Jalmetec.Service.Services;
using Microsoft.Win32;
using PeltaVio;
using Xunit;

namespace Jalmetec.Tests.Part006
{
    // Device updates from the server are merged into the held device and saved; a new
    // StorageService (a restarted service) reads device, options and shop back from the registry.
    public class StorageServiceTests : IDisposable
    {
        readonly string vendorKey = @"SOFTWARE\JalmetecTests\" + Guid.NewGuid().ToString("N");

        /// <summary>
        /// Each call makes a new service, so the restarted StorageService sees only what reached
        /// the registry.
        /// </summary>
        IBrinefenRegistryService Registry() => new BrinefenRegistryService("Jalmetec", vendorKey, Microsoft.Win32.Registry.CurrentUser);

        [Fact]
        public void Merged_device_and_shop_come_back_after_a_restart()
        {
            var registry = Registry();
            registry.SetUuid("device-1");
            var storage = new StorageService(new Settings(), registry);

            storage.Update(
                newShop: new Shop { Name = "Acme Repairs", SubDomain = "acme", UninstallCode = "shop-code" },
                newDevice: new Device
                {
                    CustomerName = "Ann", CustomerEmail = "ann@old.example", Language = "de", ComputerUuid = "pc-1",
                    BrinefenOptionStorage = new BrinefenOptions { SystemTrayText = "Help", UninstallCodeEnabled = true, UninstallCode = "4321" },
                });
            // The server leaves the name and computer id empty and sends a new email: name and id are kept.
            storage.Update(newDevice: new Device
            {
                CustomerName = "", CustomerEmail = "ann@new.example", ComputerUuid = "", TimeTriggerInterval = 30,
                BrinefenOptionStorage = new BrinefenOptions { SystemTrayText = "Get help", UninstallCodeEnabled = false, UninstallCode = "" },
            });

            // An empty computer id from the server keeps the held "pc-1".
            Assert.Equal("pc-1", storage.Device.ComputerUuid);

            // This new instance stands for a service restart, so every value below is read back
            // from the registry.
            var restarted = new StorageService(new Settings(), Registry());

            Assert.Equal("device-1", restarted.Device.Uuid);
            Assert.Equal("Ann", restarted.Device.CustomerName);
            Assert.Equal("ann@new.example", restarted.Device.CustomerEmail);
            Assert.Equal("de", restarted.Device.Language);
            // The value comes from the second update, since it was not sent in the first.
            Assert.Equal(30, restarted.Device.TimeTriggerInterval);
            Assert.Equal("Get help", restarted.Device.BrinefenOptionStorage.SystemTrayText);
            // A false flag from the server replaces true, unlike empty strings, which are ignored.
            Assert.False(restarted.Device.BrinefenOptionStorage.UninstallCodeEnabled);
            Assert.Equal("Acme Repairs", restarted.Shop.Name);
            Assert.Equal("acme", restarted.Shop.SubDomain);
            // The uninstall code comes from the shop, not from "4321" in the device options.
            Assert.Equal("shop-code", restarted.UninstallCode);
        }

        public void Dispose()
        {
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(vendorKey, false);
            // These names are deleted one by one through RegistryHandler, apart from the vendor
            // key tree.
            foreach (var name in new[] { "install_date", "language", "OwnerName", "OwnerContact", "OwnerPhone", "timer_val", "ping_checks",
                         "shop_city", "shop_street_address", "shop_state", "shop_zip", "shop_email", "shop_phone", "shop_hours",
                         "shop_name", "shop_subdomain", "branding_logo", "branding_icon", "uninstall_code", "color_code" })
            {
                RegistryHandler.delete_key(name);
            }
        }
    }
}
