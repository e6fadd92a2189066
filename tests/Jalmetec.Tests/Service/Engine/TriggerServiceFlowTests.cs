using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jalmetec.Contracts.Models;
using Jalmetec.Service.Configuration;
using Jalmetec.Service.Services;
using Jalmetec.Service.Services.Api;
using Jalmetec.Service.Services.Triggers;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Jalmetec.Tests.Part006.Engine
{
    // A pass sends alerted triggers through the real ServerApi, and a later pass whose check has
    // resolved clears the open alert, once: the stored status makes the next pass leave it alone.
    public class TriggerServiceFlowTests : IClassFixture<ServerFixture>, IDisposable
    {
        readonly ServerFixture server;
        /// <summary>
        /// A unique registry key per test keeps stored trigger statuses from leaking between tests;
        /// Dispose deletes it.
        /// </summary>
        readonly string vendorKey = @"Software\JalmetecTests\" + Guid.NewGuid().ToString("N");
        readonly string deviceUuid;
        readonly SwitchableCheck check = new SwitchableCheck();
        readonly TriggerService triggers;

        public TriggerServiceFlowTests(ServerFixture server)
        {
            this.server = server;
            // A fresh device per test means the alert list holds only this test's alerts.
            deviceUuid = server.NewDevice();

            // An empty object leaves every configuration setting at its default.
            var configuration = JsonConvert.DeserializeObject<BrinefenServiceConfiguration>("{}");
            var storage = new FakeStorage { Device = new Device { Uuid = deviceUuid } };
            triggers = new TriggerService(null, new ServerApi(new Uri(server.Url), storage, configuration, null), check,
                new BrinefenRegistryService("Jalmetec", vendorKey, Registry.CurrentUser));
        }

        public void Dispose()
        {
            // Passing false means nothing is thrown when no status was ever written.
            Registry.CurrentUser.DeleteSubKeyTree(vendorKey, false);
        }

        List<JObject> Alerts() => server.Get($"/admin/alerts?device_uuid={deviceUuid}").Cast<JObject>().ToList();

        [Fact]
        public async Task An_alert_is_sent_then_cleared_once_its_check_resolves()
        {
            check.Result = AlertedTrigger.CreateClearableAlert("no_av_trigger", "No Anti-Virus Software found", false);
            await triggers.CheckTriggers(true);

            var alert = Alerts().Single();
            Assert.Equal("no_av_trigger", (string)alert["trigger"]);
            Assert.False((bool)alert["cleared"]);

            check.Result = SilentTrigger.CreateClearableSilent("no_av_trigger");
            await triggers.CheckTriggers(true);
            Assert.True((bool)Alerts().Single()["cleared"]);

            // The stored status is now "not triggered", so a further resolved pass clears nothing,
            // not even an alert raised since by another path.
            server.Post("/device_api/triggers", new JObject
            {
                ["device_uuid"] = deviceUuid, ["triggers"] = new JObject { ["no_av_trigger"] = new JObject { ["description"] = "raised elsewhere" } },
            });
            await triggers.CheckTriggers(true);
            // The alerts are listed in order: the first is cleared, and the one raised elsewhere
            // stays open.
            Assert.Equal(new[] { true, false }, Alerts().Select(a => (bool)a["cleared"]));
        }

        class SwitchableCheck : ITriggerChecksProvider, ITriggerCheck
        {
            public Trigger Result;
            public string Key => "no_av_trigger";
            public Trigger Check() => Result;
            /// <summary>
            /// Returns this check for both full and partial passes.
            /// </summary>
            public IEnumerable<ITriggerCheck> GetTriggerChecks(bool isFullCheck) => new[] { this };
        }
    }
}
