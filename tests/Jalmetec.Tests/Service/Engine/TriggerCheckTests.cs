using System;
using System.Linq;
using CSharpFunctionalExtensions;
using Jalmetec.Contracts.Models.SystemInfo;
using Jalmetec.Service.Services;
using Jalmetec.Service.Services.Triggers;
using PeltaVio;
using Xunit;

namespace Jalmetec.Tests.Part006.Engine
{
    // The time trigger alerts once its period has passed since the stored time and then restarts
    // the period; the values live under the product key, so each test restores them.
    public class TimeTriggerCheckTests : IDisposable
    {
        /// <summary>
        /// The current values are read at construction so that Dispose puts them back; null means
        /// the key was absent and is deleted.
        /// </summary>
        readonly string lastValue = RegistryHandler.read_key("last_timer_val", null);
        readonly string timerValue = RegistryHandler.read_key("timer_val", null);

        public void Dispose()
        {
            Restore("last_timer_val", lastValue);
            Restore("timer_val", timerValue);
        }

        static void Restore(string name, string value)
        {
            // A missing key is deleted rather than written, so the machine is left as it was
            // found.
            if (value == null) RegistryHandler.delete_key(name);
            else RegistryHandler.write_key(name, value);
        }

        [Fact]
        public void Alerts_when_the_period_has_passed_and_stores_the_time()
        {
            RegistryHandler.write_key("timer_val", "30");
            // 31 days back with a period of "30" lies past the period; the next test uses 29 days,
            // which lies within it.
            RegistryHandler.write_key("last_timer_val", DateTime.Now.AddDays(-31).ToString());

            var trigger = new TimeTriggerCheck().Check();

            var alert = Assert.IsType<AlertedTrigger>(trigger);
            Assert.Equal("time_trigger", alert.Name);
            Assert.False(alert.Clearable);
            // Parsing relies on the same culture that ToString used when the value was written.
            var stored = DateTime.Parse(RegistryHandler.read_key("last_timer_val"));
            // After alerting, the stored time is rewritten to the present, so it is under a minute
            // old.
            Assert.True((DateTime.Now - stored).TotalMinutes < 1);
        }

        [Fact]
        public void Stays_silent_within_the_period()
        {
            RegistryHandler.write_key("timer_val", "30");
            var last = DateTime.Now.AddDays(-29).ToString();
            RegistryHandler.write_key("last_timer_val", last);

            var trigger = new TimeTriggerCheck().Check();

            Assert.IsNotType<AlertedTrigger>(trigger);
            // Within the period the stored string stays exactly as written.
            Assert.Equal(last, RegistryHandler.read_key("last_timer_val"));
        }

        [Fact]
        public void A_broken_period_restarts_it_without_an_alert()
        {
            // A period that is not a number yields no alert, even 400 days on, but the stored time
            // is still reset.
            RegistryHandler.write_key("timer_val", "often");
            RegistryHandler.write_key("last_timer_val", DateTime.Now.AddDays(-400).ToString());

            Assert.IsNotType<AlertedTrigger>(new TimeTriggerCheck().Check());
            Assert.True((DateTime.Now - DateTime.Parse(RegistryHandler.read_key("last_timer_val"))).TotalMinutes < 1);
        }
    }

    // The no-antivirus trigger asks AVDetectorService, which finds antivirus by installed program,
    // by running process and by WebRoot's own detection.
    public class AvTriggerCheckTests
    {
        readonly FakeInstalledPrograms programs = new FakeInstalledPrograms();
        readonly FakeProcesses processes = new FakeProcesses();
        readonly FakeWebRoot webRoot = new FakeWebRoot();

        Trigger Check() => new AvTriggerCheck(new AVDetectorService(programs, processes, webRoot, null)).Check();

        [Fact]
        public void Alerts_when_no_antivirus_is_found()
        {
            // Neither name is one the detector counts as antivirus.
            programs.Programs = Result.Ok<System.Collections.Generic.IEnumerable<string>>(new[] { "Notepad++", "7-Zip" });

            var alert = Assert.IsType<AlertedTrigger>(Check());
            Assert.Equal("no_av_trigger", alert.Name);
            Assert.Equal("No Anti-Virus Software found", alert.Description);
            Assert.True(alert.Clearable);
        }

        [Fact]
        public void A_running_antivirus_process_is_enough()
        {
            // A matching running process alone makes the trigger silent.
            processes.Running.Add("MsMpEng");

            var trigger = Check();

            Assert.IsType<SilentTrigger>(trigger);
            Assert.True(trigger.Clearable);
        }

        [Fact]
        public void An_installed_antivirus_program_is_found_by_its_name()
        {
            programs.Programs = Result.Ok<System.Collections.Generic.IEnumerable<string>>(new[] { "ESET Endpoint Antivirus" });

            Assert.IsType<SilentTrigger>(Check());
            var (enabled, avs) = new AVDetectorService(programs, processes, webRoot, null).GetInstalledAVs();
            Assert.True(enabled);
            // The detector reports the antivirus by its short name, not the full program title.
            Assert.Equal(new[] { "ESET" }, avs.Select(av => av.Name));
        }

        [Fact]
        public void WebRoot_detection_counts_and_keeps_its_ids()
        {
            var model = new Antivirus("Webroot SecureAnywhere") { MachineId = "m-1", InstanceId = "i-1" };
            webRoot.Detected = Result.Ok<(bool, Antivirus)>((true, model));

            Assert.IsType<SilentTrigger>(Check());
            var (_, avs) = new AVDetectorService(programs, processes, webRoot, null).GetInstalledAVs();
            // The detector hands back WebRoot's own model object, so MachineId and InstanceId
            // survive.
            Assert.Same(model, avs.Single());
        }
    }
}
