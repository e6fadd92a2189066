using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using ZenveVia.Common.Tools;
using Xunit;

namespace Jalmetec.Tests.Part007
{
    // The common tools: registry copies, query strings, captured process output and the
    // sleep-aware timer.
    public class CommonToolsTests : IClassFixture<ServerFixture>
    {
        readonly ServerFixture server;

        public CommonToolsTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public void Copied_expandable_strings_keep_their_placeholders()
        {
            var keyName = @"SOFTWARE\JalmetecTests\" + Guid.NewGuid().ToString("N");
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(keyName + @"\From"))
                using (var copy = Registry.CurrentUser.CreateSubKey(keyName + @"\To"))
                {
                    // An expandable string must keep both its %...% text and its value kind when
                    // copied.
                    key.SetValue("Path", @"%HOME%\updates", RegistryValueKind.ExpandString);
                    key.CopyValuesTo(copy);

                    Assert.Equal(RegistryValueKind.ExpandString, copy.GetValueKind("Path"));
                    // Reading with DoNotExpandEnvironmentNames returns the stored text. A plain
                    // read would expand it.
                    Assert.Equal(@"%HOME%\updates", copy.GetValue("Path", null, RegistryValueOptions.DoNotExpandEnvironmentNames));
                }
            }
            finally
            {
                // Runs even when an assertion fails, so no test key is left behind.
                Registry.CurrentUser.DeleteSubKeyTree(keyName, false);
            }
        }

        [Fact]
        public async Task Query_values_reach_the_server_as_sent()
        {
            using (var client = new HttpClient())
            {
                // A space, '&', '=' and '#' would each split or cut the query unless escaped. The
                // server echoes the id back in its error.
                var reply = await client.GetJsonAsync<JObject>(new Uri(server.Url + "/device_api/device_options"), new { device_uuid = "a b&c=d#e" });

                Assert.Equal("no device 'a b&c=d#e'", (string)reply.Item1["error"]);
            }
        }

        [Fact]
        public void Output_and_errors_written_at_once_are_all_kept()
        {
            // Both streams write 200000 lines at the same time, so a reader that blocks on one
            // stream would stall the other.
            var result = ProcessUtils.ExecuteHiddenApp(TimeSpan.FromSeconds(60), "/bin/sh", "-c \"seq 200000 & seq 200000 >&2; wait\"", true);

            Assert.True(result.IsCompletedCorrectly);
            Assert.Equal(200000, result.Lines.Count(line => line.Kind == ProcessUtils.OutputEntry.KindEntry.Output));
            Assert.Equal(200000, result.Lines.Count(line => line.Kind == ProcessUtils.OutputEntry.KindEntry.Error));
        }

        [Fact]
        public void A_callback_added_to_the_builder_after_Create_stays_out_of_the_timer()
        {
            var ran = 0;
            var lateRan = 0;
            // A 20 ms callback inside a 300 ms sleep should run several times.
            var builder = SleepAwareTimer.Add(1, TimeSpan.FromMilliseconds(20), _ => Interlocked.Increment(ref ran));
            using (builder.Create(TimeSpan.FromMilliseconds(10)))
            {
                // Adding to the builder after Create must not reach the timer already built.
                builder.Add(1, TimeSpan.FromMilliseconds(20), _ => Interlocked.Increment(ref lateRan));
                Thread.Sleep(300);
            }

            Assert.True(ran > 0);
            Assert.Equal(0, lateRan);
        }
    }
}
