using System;
using System.IO;
using Jalmetec.Tools;
using Xunit;

namespace Jalmetec.Tests.Part004
{
    // FileConfiguration reads config.json beside its assembly once, in its static constructor. Each
    // case copies the assemblies to a folder of its own with its own config.json and reads the
    // values in a fresh AppDomain there.
    public class FileConfigurationTests : IDisposable
    {
        readonly string root = Path.Combine(Path.GetTempPath(), "fileconfig-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            try { Directory.Delete(root, true); } catch { }
        }

        /// <summary>
        /// Calls cross into the fresh domain, so FileConfiguration's static constructor runs there
        /// and reads that folder's config.json.
        /// </summary>
        public class Probe : MarshalByRefObject
        {
            public string[] Read() => new[]
            {
                FileConfiguration.ApiUrl, FileConfiguration.UpdateUrl, FileConfiguration.Pubnub,
                FileConfiguration.OvermindUpdateUrl, FileConfiguration.LogDumperUrl, FileConfiguration.Environment.ToString(),
                FileConfiguration.JalmetecLiveInstallerUrl
            };
        }

        /// <summary>
        /// A null configJson writes no config.json.
        /// </summary>
        string[] ReadWith(string configJson)
        {
            Directory.CreateDirectory(root);
            // The test folder, not Assembly.Location: the runner may shadow-copy each assembly.
            foreach (var dll in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
            {
                File.Copy(dll, Path.Combine(root, Path.GetFileName(dll)));
            }
            if (configJson != null)
            {
                File.WriteAllText(Path.Combine(root, "config.json"), configJson);
            }

            // ApplicationBase root loads the copied assemblies, which puts FileConfiguration
            // beside the config.json written above.
            var domain = AppDomain.CreateDomain("fileconfig", null, new AppDomainSetup { ApplicationBase = root });
            try
            {
                var probe = (Probe)domain.CreateInstanceAndUnwrap(typeof(Probe).Assembly.FullName, typeof(Probe).FullName);
                return probe.Read();
            }
            finally
            {
                // The domain is unloaded even when Read throws.
                AppDomain.Unload(domain);
            }
        }

        [Fact]
        public void A_missing_key_takes_its_production_fallback_or_stays_null_and_the_marker_means_production()
        {
            // "PRODUCTION" in UpdateUrl is the marker that makes Environment read Production.
            var values = ReadWith("{ \"UpdateUrl\": \"https://PRODUCTION.updates.example/feed\", \"pubnub\": \"sub-key\" }");

            Assert.Equal("https://app.product.example", values[0]);
            Assert.Equal("sub-key", values[2]);
            // OvermindUpdateUrl has no fallback.
            Assert.Null(values[3]);
            Assert.Equal("https://ld.logs.example", values[4]);
            Assert.Equal("Production", values[5]);
        }

        [Fact]
        public void Without_a_readable_file_the_values_take_their_production_fallbacks()
        {
            var values = ReadWith(null);

            Assert.Equal("https://app.product.example", values[0]);
            Assert.Equal("https://updates.product.example", values[1]);
            Assert.Equal("YOUR_PUBNUB_SUBSCRIBE_KEY", values[2]);
            Assert.Equal("https://ld.logs.example", values[4]);
            // With no file, Environment is Develop even though the URLs are the production ones.
            Assert.Equal("Develop", values[5]);
            // The installer is fetched over TLS.
            Assert.StartsWith("https://", values[6]);
        }
    }
}
