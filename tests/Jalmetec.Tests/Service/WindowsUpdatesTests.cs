using System;
using System.IO;
using System.Threading.Tasks;
using Jalmetec.Contracts.Models;
using Jalmetec.Service.Services.Api.WebModels.WindowsPatchModels;
using Jalmetec.Service.Services.WindowsUpdates;
using Jalmetec.Tests.Part006.Engine;
using Microsoft.Win32;
using WUApiLib;
using Xunit;

namespace Jalmetec.Tests.Part006
{
    // The OS schedule disabler on a system other than Windows 11 x64 (WMI is missing here): the
    // test's update policy key is removed and the agent setting (the WUApiLib stand-in's
    // settings.txt) put back after each test.
    public class WindowsUpdatesTests : IDisposable
    {
        const string AutoUpdateKey = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU";
        readonly string settingsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WUApiLib", "settings.txt");
        readonly string settings;

        public WindowsUpdatesTests()
        {
            // Null records that the file was absent, so Dispose deletes it instead of writing it
            // back.
            settings = File.Exists(settingsFile) ? File.ReadAllText(settingsFile) : null;
        }

        [Fact]
        public async Task Uninstall_after_install_restores_the_policy_values_and_the_agent_setting()
        {
            // An existing AUOptions value makes Uninstall restore it, not merely remove it.
            using (var key = Registry.LocalMachine.CreateSubKey(AutoUpdateKey))
                key.SetValue("AUOptions", 4, RegistryValueKind.DWord);
            var disabler = new WindowsUpdatesOSScheduleDisabler(new MemoryRegistry());

            Assert.True((await disabler.Install(null)).IsSuccess);
            // Install switches the agent's notification level off.
            Assert.Equal(AutomaticUpdatesNotificationLevel.aunlDisabled, new AutomaticUpdatesClass().Settings.NotificationLevel);

            Assert.True((await disabler.Uninstall(null)).IsSuccess);
            using (var key = Registry.LocalMachine.OpenSubKey(AutoUpdateKey))
                Assert.Equal(4, key.GetValue("AUOptions"));
            // After Uninstall, both the policy value and the agent level are back to what they
            // were before Install.
            Assert.Equal(AutomaticUpdatesNotificationLevel.aunlScheduledInstallation, new AutomaticUpdatesClass().Settings.NotificationLevel);
        }

        /// <summary>
        /// Name and Description are empty, so the mapping below must come from CategoryID alone.
        /// </summary>
        class Category : ICategory
        {
            public string CategoryID { get; set; }
            public string Name => "";
            public string Description => "";
        }

        [Fact]
        public void Update_classifications_map_to_their_own_categories()
        {
            Assert.Equal(WindowsPatchCategory.CriticalUpdate, new Category { CategoryID = "E6CF1350-C01B-414D-A61F-263D14D133B4" }.ToEnum());
            Assert.Equal(WindowsPatchCategory.SecurityUpdate, new Category { CategoryID = "0fa1201d-4330-4fa8-8ae9-b877473b6441" }.ToEnum());
            Assert.Equal(WindowsPatchCategory.DefinitionUpdate, new Category { CategoryID = "e0789628-ce08-4437-be74-2495b842f43b" }.ToEnum());
        }

        public void Dispose()
        {
            // With false, a missing key is ignored, so this runs even if Install never wrote it.
            Registry.LocalMachine.DeleteSubKeyTree(AutoUpdateKey, false);
            Registry.LocalMachine.DeleteSubKeyTree(new MemoryRegistry().ProductKey, false);
            // The file is deleted or written back to match what existed before the test.
            if (settings == null) File.Delete(settingsFile);
            else File.WriteAllText(settingsFile, settings);
        }
    }
}
