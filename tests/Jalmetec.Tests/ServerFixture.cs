using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Jalmetec.Tests
{
    // Starts stubs/Server (the backend stand-in) with mono on 127.0.0.1 at a free port, with a
    // fresh data folder, stubs/Server/seed.json and an empty feed folder, waits until it answers,
    // and kills it on dispose. Use it as IClassFixture<ServerFixture>.
    public class ServerFixture : IDisposable
    {
        // The one shop in stubs/Server/seed.json.
        public const string ShopApiKey = "demo-shop-key";

        readonly Process process;
        readonly StringBuilder output = new StringBuilder();

        public ServerFixture()
        {
            var exe = Path.Combine(BuildOutput(Path.Combine("stubs", "Server")), "Server.exe");
            var seedPath = Path.Combine(Repository, "stubs", "Server", "seed.json");
            DataPath = Path.Combine(Path.GetTempPath(), "server-" + Guid.NewGuid().ToString("N"));
            // The feed folder, served at Url + "/updates/".
            var feedPath = Directory.CreateDirectory(Path.Combine(DataPath, "updates")).FullName;

            var port = FreePort();
            var realtimePort = FreePort();
            Url = $"http://127.0.0.1:{port}";
            RealtimeUrl = $"ws://127.0.0.1:{realtimePort}/socket";
            process = ChildProcess.Start(new ProcessStartInfo("mono", $"\"{exe}\" --port {port} --data \"{DataPath}\" --seed \"{seedPath}\" --feed \"{feedPath}\" --realtime-port {realtimePort}"), output);
            WaitUntilAnswering();
        }

        // The test runs from tests/Jalmetec.Tests/bin/<Configuration>/, below the folder of Jalmetec.sln.
        static string BaseDirectory => AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

        public static string Repository
        {
            get
            {
                var root = BaseDirectory;
                while (!File.Exists(Path.Combine(root, "Jalmetec.sln")))
                {
                    root = Path.GetDirectoryName(root) ?? throw new InvalidOperationException("Jalmetec.sln not found above " + BaseDirectory);
                }

                return root;
            }
        }

        // Where the solution builds a project: <repository>/<project>/bin/<Configuration>/.
        public static string BuildOutput(string project) => Path.Combine(Repository, project, "bin", Path.GetFileName(BaseDirectory));

        // http://127.0.0.1:<port>, without a trailing slash: the agent's Settings.Url, and its
        // LogDumperUrl.
        public string Url { get; }

        // ws://127.0.0.1:<port>/socket: the agent's WebSocketUrl (the realtime channel).
        public string RealtimeUrl { get; }

        // Where the server keeps state.json and the files it was sent.
        public string DataPath { get; }

        public string Output
        {
            get { lock (output) return output.ToString(); }
        }

        // GET and POST (JSON) at Url + path, the answer parsed.
        public JToken Get(string path)
        {
            using (var client = new WebClient())
            {
                return JToken.Parse(client.DownloadString(Url + path));
            }
        }

        public JToken Post(string path, JObject body)
        {
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                return JToken.Parse(client.UploadString(Url + path, body.ToString()));
            }
        }

        // The devices the server holds, by uuid.
        public JObject Devices() => (JObject)Get("/admin/devices");

        // A device created for the shop, as the installer creates it: its uuid.
        public string NewDevice() => (string)Post("/device_api/device", new JObject { ["apiKey"] = ShopApiKey, ["device"] = new JObject() })["uuid"];

        public void Dispose()
        {
            ChildProcess.Stop(process);
            try { Directory.Delete(DataPath, true); } catch { }
        }

        // A loopback port nothing listens on.
        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        void WaitUntilAnswering()
        {
            for (var i = 0; i < 300; i++)
            {
                if (process.HasExited)
                {
                    throw new InvalidOperationException($"The server stand-in exited with {process.ExitCode}:\n{Output}");
                }

                try
                {
                    using (var client = new WebClient())
                    {
                        client.DownloadString(Url + "/admin");
                        return;
                    }
                }
                catch (WebException)
                {
                    Thread.Sleep(100);
                }
            }

            Dispose();
            throw new TimeoutException($"The server stand-in did not answer at {Url}:\n{Output}");
        }
    }
}
