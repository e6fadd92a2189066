using System;
using System.Globalization;
using Jalmetec.Contracts.Models;
using Jalmetec.Service.Services;
using Microsoft.Win32;
using Xunit;

namespace Jalmetec.Tests.Part006
{
    // Typed values under the product key: each kind is stored in its own text form and read back;
    // missing or unreadable values are failures, not exceptions.
    public class BrinefenRegistryServiceTests : IDisposable
    {
        /// <summary>
        /// A random subkey per test instance under HKCU keeps runs apart; Dispose deletes it.
        /// </summary>
        readonly string vendorKey = @"SOFTWARE\JalmetecTests\" + Guid.NewGuid().ToString("N");
        readonly BrinefenRegistryService registry;

        public BrinefenRegistryServiceTests()
        {
            // Values land under vendorKey\Jalmetec, which is where Raw reads them.
            registry = new BrinefenRegistryService("Jalmetec", vendorKey, Registry.CurrentUser);
        }

        object Raw(string subKey, string name)
        {
            // Reads the stored value directly, past the service, to check its text form; returns
            // null when the key does not exist.
            using (var key = Registry.CurrentUser.OpenSubKey(vendorKey + @"\Jalmetec" + subKey))
                return key?.GetValue(name);
        }

        [Fact]
        public void Uninstall_code_tells_never_set_from_unset_flag_and_from_enabled()
        {
            // Nothing is written yet, so a read fails; this is how "never set" differs from a flag
            // that was set to null.
            Assert.True(registry.GetUninstallCode().IsFailure);

            registry.SetUninstallCode(null, null);
            // A null flag reads back as null, with an empty code.
            Assert.Equal(((bool?)null, ""), registry.GetUninstallCode().Value);

            registry.SetUninstallCode(true, "4321");
            Assert.Equal(((bool?)true, "4321"), registry.GetUninstallCode().Value);
        }

        [Fact]
        public void Crash_date_is_kept_as_yyyyMMdd_and_check_time_round_trips_exactly()
        {
            registry.SetPreviousAppCrashDate(new DateTime(2024, 1, 31, 17, 45, 0));
            // Only the date is kept: 17:45 on 2024-01-31 is stored as "20240131", and the time of
            // day is dropped.
            Assert.Equal("20240131", Raw("", "last_app_crash"));
            Assert.Equal(new DateTime(2024, 1, 31), registry.GetPreviousAppCrashDate().Value);

            // AddTicks(1234567) adds 0.1234567 s, so the check fails unless full tick precision
            // survives.
            var checkTime = new DateTime(2024, 2, 1, 8, 30, 15, DateTimeKind.Utc).AddTicks(1234567);
            registry.SetPreviousAppCrashCheckTime(checkTime);
            var read = registry.GetPreviousAppCrashCheckTime().Value;
            // The value may read back in another DateTimeKind; converting it to UTC compares the
            // same instant.
            Assert.Equal(checkTime, read.ToUniversalTime());
        }

        [Fact]
        public void An_unreadable_bool_is_a_failure()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(vendorKey + @"\Jalmetec"))
                key.SetValue("WindowsUpdateServiceWasDisabled", "maybe");
            Assert.True(registry.GetWindowsUpdateServiceWasDisabled().IsFailure);
        }

        [Fact]
        public void Patch_policies_and_their_ticks_are_kept_per_policy_id()
        {
            var first = new WindowsPatchPolicy { Id = "p1", BootDelayInMins = 10 };
            var second = new WindowsPatchPolicy { Id = "p2", BootDelayInMins = 20 };
            registry.SetWindowsPatchPolicy(first);
            registry.SetWindowsPatchPolicy(second);
            // Only the first policy gets a start tick, so the second one's tick must read as a
            // failure.
            registry.SetWindowsPatchPolicyStartTick(first, new DateTime(2024, 3, 1, 2, 0, 0));

            // Lookups go by Id alone; the query objects carry no other fields.
            Assert.Equal(10, registry.GetWindowsPatchPolicy(new WindowsPatchPolicy { Id = "p1" }).Value.BootDelayInMins);
            Assert.Equal(20, registry.GetWindowsPatchPolicy(new WindowsPatchPolicy { Id = "p2" }).Value.BootDelayInMins);
            Assert.Equal(new DateTime(2024, 3, 1, 2, 0, 0), registry.GetWindowsPatchPolicyStartTick(first).Value);
            Assert.True(registry.GetWindowsPatchPolicyStartTick(second).IsFailure);
            Assert.True(registry.GetWindowsPatchPolicy(new WindowsPatchPolicy { Id = "p3" }).IsFailure);
        }

        public void Dispose()
        {
            // false: no exception is thrown when the key was never created.
            Registry.CurrentUser.DeleteSubKeyTree(vendorKey, false);
        }
    }
}
