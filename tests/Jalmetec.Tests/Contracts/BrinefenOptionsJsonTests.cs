using System;
using System.Collections.Generic;
using System.Linq;
using Jalmetec.Contracts.Models;
using Jalmetec.Contracts.Models.ResourceMonitoring;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Jalmetec.Tests.Contracts
{
    // The service keeps BrinefenOptions, patch policies and Emsisoft schedule state in the
    // registry as JsonConvert text and reads them back at start; it also decides whether a
    // policy changed by comparing the JSON of the new and the stored copy.
    public class BrinefenOptionsJsonTests
    {
        /// <summary>
        /// One of each policy kind as the server sends it: counts and flags as strings ("15", "1",
        /// "0"), times as H:mm with a one-digit hour allowed, categories as a comma-separated list
        /// of names, and "24:00" as a window end.
        /// </summary>
        const string ServerOptions = @"{
            ""system_tray_hover_text"": ""Help desk"",
            ""application_management_policy"": {
                ""boot_delay_minutes"": 5,
                ""schedule"": { ""freq"": ""monthly"", ""bymonthday"": ""15"", ""window"": { ""start"": ""7:05"" } }
            },
            ""emsisoft_scan_schedules"": [
                { ""id"": ""s1"", ""freq"": ""weekly"", ""scan_type"": ""quick"", ""week_day"": ""3"", ""day_hour"": ""14"", ""quarantine"": ""1"", ""silent"": ""0"" }
            ],
            ""windows_patch_policies"": [
                { ""id"": ""p1"", ""boot_delay_minutes"": 10, ""categories"": ""SecurityUpdate, Driver"",
                  ""schedule"": { ""freq"": ""daily"", ""interval"": ""1"", ""window"": { ""start"": ""22:00"", ""end"": ""24:00"" } },
                  ""reboot_settings"": { ""type"": ""prompt_schedule"", ""message"": ""Restart now?"", ""reboot_at"": ""02:30"" } }
            ],
            ""event_log"": [
                { ""name"": ""Disk errors"", ""queries"": [ { ""event_id"": ""7"", ""severity"": ""Error"", ""source"": ""disk%"", ""message"": ""%"" } ] }
            ],
            ""process_monitors"": [
                { ""id"": 4, ""name"": ""Backup"", ""alert_if"": ""not_running"", ""alert_after_minutes"": 2, ""monitor_cpu_usage"": true,
                  ""resource_thresholds"": { ""cpu_percent"": 90, ""cpu_minutes"": 5 },
                  ""response"": { ""response_action"": ""alert"", ""resolve_alert"": true },
                  ""processes"": [ { ""name"": ""backup.exe"", ""kill_or_restart"": true } ] }
            ],
            ""system_tray_menu_items"": [
                { ""title"": ""Portal"", ""url"": ""https://portal/{uuid}"", ""menu_type"": ""browser"",
                  ""contact_form_policy"": { ""id"": 3, ""title"": ""Contact us"", ""user_id"": 12, ""field_requirements"": ""require_email_or_phone"" } }
            ]
        }";

        [Fact]
        public void ServerOptionsAreReadWithTheirConverters()
        {
            var options = JsonConvert.DeserializeObject<BrinefenOptions>(ServerOptions);

            var appSchedule = options.ApplicationManagementPolicy.Schedule;
            Assert.Equal(Freq.Monthly, appSchedule.Freq);
            Assert.Equal(new TimeSpan(7, 5, 0), appSchedule.Window.Start);
            // A window without an end lasts one hour.
            Assert.Equal(new TimeSpan(8, 5, 0), appSchedule.Window.End);

            var scan = options.EmsisoftScanSchedules.Single();
            Assert.Equal(EmsisoftScanSchedule.ScanFrequency.Weekly, scan.Frequency);
            Assert.Equal(EmsisoftScanSchedule.ScanType.Quick, scan.Type);
            // Numeric strings read as ints, and "1" and "0" read as true and false.
            Assert.Equal(3, scan.WeekDay);
            Assert.Equal(14, scan.DayHour);
            Assert.True(scan.Quarantine);
            Assert.False(scan.Silent);

            var policy = options.WindowsPatchPolicies.Single();
            // Each comma-separated name sets its own flag, and the two combine into one value.
            Assert.Equal(WindowsPatchCategory.SecurityUpdate | WindowsPatchCategory.Driver, policy.Categories);
            // "24:00" reads as a whole day, not as midnight of the same day, so the 22:00 window
            // ends after it starts.
            Assert.Equal(TimeSpan.FromDays(1), policy.Schedule.Window.End);
            Assert.Equal(WindowsPatchRebootType.PromptSchedule, policy.RebootSettings.Type);
            Assert.Equal(new TimeSpan(2, 30, 0), policy.RebootSettings.RebootAt);

            var trigger = options.EventLogPolicies.Single().Queries.Single();
            Assert.Equal(EventLogSeverity.Error, trigger.Severity);
            Assert.Equal("disk%", trigger.Source);

            var monitor = options.ProcessMonitors.Single();
            Assert.Equal(ProcessServiceState.NotRunning, monitor.AlertIf);
            // Wire names need not follow member names: "alert" reads as CreateAlert, and
            // "require_email_or_phone" as RequirePhoneOrEmail.
            Assert.Equal(ResponseAction.CreateAlert, monitor.Response.ResponseAction);
            Assert.Equal(90, monitor.ResourceThresholds.CpuPercent);
            Assert.True(monitor.Processes.Single().KillOrRestart);

            var form = options.SystemTrayMenuItems.Single().ContactFormPolicy;
            // "title" fills Name, and "field_requirements" fills OtherFieldRequirements.
            Assert.Equal("Contact us", form.Name);
            Assert.Equal(12, form.UserId);
            Assert.Equal(RequestFormFieldRequirements.RequirePhoneOrEmail, form.OtherFieldRequirements);
        }

        [Fact]
        public void StoredOptionsReadBackToTheSameJson()
        {
            var options = JsonConvert.DeserializeObject<BrinefenOptions>(ServerOptions);

            // Written and read again, the options must give the same text. Otherwise the stored
            // copy would differ from a fresh one, and every policy would count as changed.
            var stored = JsonConvert.SerializeObject(options);
            var readBack = JsonConvert.DeserializeObject<BrinefenOptions>(stored);

            Assert.Equal(stored, JsonConvert.SerializeObject(readBack));

            // The stored text keeps the server's formats, so a stored copy reads with the same
            // converters as a fresh one: "24:00" rather than a day span, "1" rather than true, and
            // snake_case enum names.
            var json = JObject.Parse(stored);
            Assert.Equal("24:00", (string)json["windows_patch_policies"][0]["schedule"]["window"]["end"]);
            Assert.Equal("02:30", (string)json["windows_patch_policies"][0]["reboot_settings"]["reboot_at"]);
            Assert.Equal("prompt_schedule", (string)json["windows_patch_policies"][0]["reboot_settings"]["type"]);
            Assert.Equal("1", (string)json["emsisoft_scan_schedules"][0]["quarantine"]);
            Assert.Equal("not_running", (string)json["process_monitors"][0]["alert_if"]);

            // EventLogService compares triggers across runs by value.
            Assert.Equal(options.EventLogPolicies.Single().Queries.Single(), readBack.EventLogPolicies.Single().Queries.Single());
        }

        [Fact]
        public void UnknownEnumNameFallsBackToTheFirstMemberInsteadOfFailingTheRead()
        {
            // "yearly" is no Freq name. The read still finishes with the first member, and later
            // keys still fill.
            var schedule = JsonConvert.DeserializeObject<ScheduleSettings>(@"{ ""freq"": ""yearly"", ""interval"": ""2"" }");

            Assert.Equal(Freq.Unknown, schedule.Freq);
            Assert.Equal("2", schedule.Interval);
        }

        /// <summary>
        /// "24:30" lies past the end of the day, and "noon" is not H:mm.
        /// </summary>
        [Theory]
        [InlineData("24:30")]
        [InlineData("noon")]
        public void BadMilitaryTimeReadsAsNoTime(string rebootAt)
        {
            var settings = JsonConvert.DeserializeObject<WindowsPatchRebootSettings>(
                @"{ ""type"": ""prompt"", ""reboot_at"": """ + rebootAt + @""" }");

            // The bad time leaves only RebootAt empty; the type beside it still reads.
            Assert.Equal(WindowsPatchRebootType.Prompt, settings.Type);
            Assert.Null(settings.RebootAt);
        }

        [Fact]
        public void WindowWithoutStartIsDropped()
        {
            // A window needs a start. With only an end, the whole window is null rather than one
            // with a default start.
            var schedule = JsonConvert.DeserializeObject<ScheduleSettings>(@"{ ""freq"": ""daily"", ""window"": { ""end"": ""10:00"" } }");

            Assert.Equal(Freq.Daily, schedule.Freq);
            Assert.Null(schedule.Window);
        }

        [Fact]
        public void KeysBeyondTheKnownOnesAreSkippedAndTheRestStillReads()
        {
            // Unknown keys include a string ("name"), a plain value inside the window ("tz"), and
            // an array holding a time-like "1:00". Skipping them must not move the reader: keys
            // after them, including "end" and "interval", still read.
            var options = JsonConvert.DeserializeObject<BrinefenOptions>(@"{
                ""emsisoft_scan_schedules"": [
                    { ""name"": ""Nightly"", ""id"": ""s1"", ""freq"": ""daily"", ""scan_type"": ""full"", ""week_day"": ""0"", ""day_hour"": ""2"", ""quarantine"": ""0"", ""silent"": ""1"" }
                ],
                ""windows_patch_policies"": [
                    { ""id"": ""p1"", ""schedule"": { ""window"": { ""start"": ""22:00"", ""end"": ""23:00"", ""tz"": ""UTC"" }, ""interval"": ""2"" } },
                    { ""id"": ""p2"", ""schedule"": { ""window"": { ""start"": ""1:00"", ""days"": [ ""mon"", ""1:00"" ], ""end"": ""3:00"" }, ""interval"": ""3"" } }
                ]
            }");

            Assert.True(options.EmsisoftScanSchedules.Single().Silent);
            Assert.Equal(new[] { "2", "3" }, options.WindowsPatchPolicies.Select(p => p.Schedule.Interval));
            // 3:00 comes from "end", not from the "1:00" inside "days".
            Assert.Equal(new TimeSpan(3, 0, 0), options.WindowsPatchPolicies[1].Schedule.Window.End);
        }

        [Fact]
        public void AnySeverityIsStoredAsPercent()
        {
            // Undefined severity, with an empty Source and % in EventId and Message.
            var trigger = new EventLogTrigger { EventId = "%", Severity = EventLogSeverity.Undefined, Source = "", Message = "fail%" };

            var stored = JsonConvert.SerializeObject(trigger);
            var readBack = JsonConvert.DeserializeObject<EventLogTrigger>(stored);

            // Undefined is written as "%" and reads back as Undefined, so the trigger stays equal
            // by value.
            Assert.Equal("%", (string)JObject.Parse(stored)["severity"]);
            Assert.Equal(trigger, readBack);
        }
    }
}
