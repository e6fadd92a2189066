using System;
using System.IO;
using System.Threading.Tasks;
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
            settings = File.Exists(settingsFile) ? File.ReadAllText(settingsFile) : null;
        }

        [Fact]
        public async Task Uninstall_after_install_restores_the_policy_values_and_the_agent_setting()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(AutoUpdateKey))
                key.SetValue("AUOptions", 4, RegistryValueKind.DWord);
            var disabler = new WindowsUpdatesOSScheduleDisabler(new MemoryRegistry());

            Assert.True((await disabler.Install(null)).IsSuccess);
            Assert.Equal(AutomaticUpdatesNotificationLevel.aunlDisabled, new AutomaticUpdatesClass().Settings.NotificationLevel);

            Assert.True((await disabler.Uninstall(null)).IsSuccess);
            using (var key = Registry.LocalMachine.OpenSubKey(AutoUpdateKey))
                Assert.Equal(4, key.GetValue("AUOptions"));
            Assert.Equal(AutomaticUpdatesNotificationLevel.aunlScheduledInstallation, new AutomaticUpdatesClass().Settings.NotificationLevel);
        }

        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(AutoUpdateKey, false);
            Registry.LocalMachine.DeleteSubKeyTree(new MemoryRegistry().ProductKey, false);
            if (settings == null) File.Delete(settingsFile);
            else File.WriteAllText(settingsFile, settings);
        }
    }
}
