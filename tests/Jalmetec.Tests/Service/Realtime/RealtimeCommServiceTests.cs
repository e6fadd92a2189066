using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jalmetec.Contracts.Models;
using Jalmetec.Service.Configuration;
using Jalmetec.Service.Services;
using Jalmetec.Service.Services.Api;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Jalmetec.Tests.Part006.Engine;
using Phoenix.Socket;
using Xunit;

namespace Jalmetec.Tests.Part006
{
    // An action queued on the server stand-in reaches its service through RealtimeCommService:
    // the service joins the device's channel, the stand-in pushes "action_queued", and the action
    // is taken from action_queue, carried out and acknowledged with its result.
    public class RealtimeCommServiceTests : IClassFixture<ServerFixture>, IDisposable
    {
        readonly ServerFixture server;
        readonly string deviceUuid;
        readonly SyncRecorder engine = new SyncRecorder();
        readonly RealtimeCommService realtime;

        public RealtimeCommServiceTests(ServerFixture server)
        {
            this.server = server;
            deviceUuid = server.NewDevice();
            var configuration = JsonConvert.DeserializeObject<BrinefenServiceConfiguration>(new JObject { ["WebSocketUrl"] = server.RealtimeUrl }.ToString());
            var storage = new FakeStorage { Device = new Device { Uuid = deviceUuid } };
            realtime = new RealtimeCommService(null, configuration, new ServerApi(new Uri(server.Url), storage, configuration, null),
                null, engine, new ScriptService(null, configuration), null, null, null, null, storage, null);
        }

        public void Dispose() => realtime.Dispose();

        [Fact]
        public async Task A_queued_sync_action_leads_to_a_sync_and_is_acknowledged()
        {
            await realtime.Connect();
            // The socket must be open before the action is queued, or the push is not received.
            Assert.Equal(State.Open, realtime.SocketState);

            var id = (int)server.Post("/admin/actions", new JObject { ["device_uuid"] = deviceUuid, ["name"] = "sync" })["id"];

            Assert.True(engine.Synced.Task.Wait(TimeSpan.FromSeconds(20)), "no sync\n" + server.Output);
            Assert.Equal("done", (string)WaitForDone(id)["status"]);
        }

        [Fact]
        public async Task A_script_action_runs_the_script_and_posts_its_report()
        {
            // cmd.exe, which a batch script runs with, is a shell here; it runs the body with sh.
            var bin = Path.Combine(server.DataPath, "bin");
            Directory.CreateDirectory(bin);
            // The stub drops its first argument and runs the rest with sh; the file needs a
            // shebang to run at all.
            File.WriteAllText(Path.Combine(bin, "cmd.exe"), "#!/bin/sh\nshift\nexec sh \"$@\"\n");
            // Without the execute bit the stub cannot be started.
            Process.Start("chmod", "+x " + Path.Combine(bin, "cmd.exe")).WaitForExit();
            var path = Environment.GetEnvironmentVariable("PATH");
            // Prepending places the stub ahead of anything else on PATH. PATH is process-wide, so
            // the finally block restores it.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            try
            {
                await realtime.Connect();
                var id = (int)server.Post("/admin/actions", new JObject
                {
                    ["device_uuid"] = deviceUuid, ["name"] = "run_script",
                    ["parameters"] = new JObject
                    {
                        ["script_id"] = 42, ["script_name"] = "hello", ["script_type"] = "batch", ["script_run_as"] = "system",
                        ["script_body"] = "echo hello from script 42",
                    },
                })["id"];

                var action = WaitForDone(id);
                Assert.True((bool)action["result"]["success"], action.ToString());
                // Single also fails if the device has more than one script report.
                var report = Get("admin/reports").Single(r => (string)r["kind"] == "script");
                Assert.Equal(42, (int)report["script_id"]);
                Assert.True((bool)report["completed"]);
                Assert.Contains("hello from script 42", (string)report["output"]);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public async Task An_unknown_action_is_acknowledged_with_an_error()
        {
            await realtime.Connect();
            var id = (int)server.Post("/admin/actions", new JObject { ["device_uuid"] = deviceUuid, ["name"] = "make_coffee" })["id"];

            var result = WaitForDone(id)["result"];
            Assert.False((bool)result["success"]);
            // The error text is compared exactly.
            Assert.Equal("The action 'make_coffee' is not supported.", (string)result["error"]);
        }

        [Fact]
        public async Task The_stale_check_reconnects_and_takes_actions_queued_while_closed()
        {
            // The action is queued while the socket is still closed, so no push can reach the
            // service.
            var id = (int)server.Post("/admin/actions", new JObject { ["device_uuid"] = deviceUuid, ["name"] = "sync" })["id"];
            Assert.Equal(State.Closed, realtime.SocketState);

            await realtime.CheckForStaleState();

            Assert.Equal(State.Open, realtime.SocketState);
            // The stale check's await returns only after the queued sync has run, so no waiting is
            // needed.
            Assert.True(engine.Synced.Task.IsCompleted);
            Assert.Equal("done", (string)WaitForDone(id)["status"]);
        }

        JObject WaitForDone(int id)
        {
            // 200 polls of 100 ms give each action about 20 s to finish.
            for (var i = 0; i < 200; i++)
            {
                var action = (JObject)Get("admin/actions").Single(a => (int)a["id"] == id);
                if ((string)action["status"] == "done")
                {
                    return action;
                }

                Thread.Sleep(100);
            }

            throw new TimeoutException($"action {id} not done\n{server.Output}");
        }

        JToken Get(string path) => server.Get($"/{path}?device_uuid={deviceUuid}");

        class SyncRecorder : IEngineService
        {
            /// <summary>
            /// TrySetResult lets a repeated sync pass without throwing.
            /// </summary>
            public readonly TaskCompletionSource<bool> Synced = new TaskCompletionSource<bool>();

            public Task Sync()
            {
                Synced.TrySetResult(true);
                return Task.CompletedTask;
            }

            /// <summary>
            /// The engine members not used here throw so that any unexpected call fails the test.
            /// </summary>
            public bool Initialize() => throw new NotSupportedException();
            public void Run() => throw new NotSupportedException();
            public void Stop() => throw new NotSupportedException();
        }
    }
}
