using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Jalmetec.Contracts.Models;
using Xunit;

namespace Jalmetec.Tests.Part006.Engine
{
    // An http check succeeds when the host answers with a success status; the checker alerts
    // "system_check_trigger" once failures have lasted its schedule interval.
    public class PingCheckerTests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free loopback port; Port reads the chosen one back after
        /// Start.
        /// </summary>
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly CancellationTokenSource stop = new CancellationTokenSource();
        /// <summary>
        /// Volatile because the Serve task reads the status while a test body may change it.
        /// </summary>
        volatile string status = "200 OK";

        public PingCheckerTests()
        {
            listener.Start();
            Task.Run(Serve);
        }

        int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        // Answers every request with the current status and closes the connection.
        async Task Serve()
        {
            while (!stop.IsCancellationRequested)
            {
                TcpClient client;
                // Once Dispose stops the listener, the pending accept throws, and returning ends
                // the serve loop.
                try { client = await listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }

                using (client)
                {
                    var stream = client.GetStream();
                    var buffer = new byte[4096];
                    var request = new StringBuilder();
                    // Reads until the blank line that ends the request headers; a read of 0 means
                    // the client closed first.
                    while (!request.ToString().Contains("\r\n\r\n"))
                    {
                        var read = await stream.ReadAsync(buffer, 0, buffer.Length);
                        if (read == 0) break;
                        request.Append(Encoding.ASCII.GetString(buffer, 0, read));
                    }

                    // Content-Length 2 matches the "ok" body, and Connection: close makes every
                    // check open a new connection.
                    var response = Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Length: 2\r\nConnection: close\r\n\r\nok");
                    await stream.WriteAsync(response, 0, response.Length);
                }
            }
        }

        public void Dispose()
        {
            stop.Cancel();
            listener.Stop();
        }

        static PingCheck HttpCheck(string host, int everySeconds = 1) =>
            new PingCheck { Name = "web", CheckType = "http", RemoteHost = host, ScheduleValue = everySeconds, ReArmAfter = 600 };

        [Fact]
        public async Task A_success_status_passes()
        {
            var checker = new Jalmetec.Service.Services.PingChecker.PingChecker(HttpCheck($"127.0.0.1:{Port}"), new RecordingServerApi());
            Assert.True(await checker.Check());
        }

        [Fact]
        public async Task An_error_status_or_a_closed_port_fails()
        {
            status = "503 Service Unavailable";
            var failing = new Jalmetec.Service.Services.PingChecker.PingChecker(HttpCheck($"http://127.0.0.1:{Port}/health"), new RecordingServerApi());
            Assert.False(await failing.Check());

            // FreePort yields a port nothing listens on, so the connection is refused.
            var closed = new Jalmetec.Service.Services.PingChecker.PingChecker(HttpCheck($"127.0.0.1:{ServerFixture.FreePort()}"), new RecordingServerApi());
            Assert.False(await closed.Check());
        }

        [Fact]
        public void Lasting_failures_send_one_alert()
        {
            var api = new RecordingServerApi();
            var checker = new Jalmetec.Service.Services.PingChecker.PingChecker(HttpCheck($"127.0.0.1:{ServerFixture.FreePort()}"), api);

            checker.Start();
            var watch = Stopwatch.StartNew();
            // The 15-second cap makes a checker that never alerts fail the test instead of hanging
            // it.
            while (api.AlertCount == 0 && watch.Elapsed < TimeSpan.FromSeconds(15))
                Thread.Sleep(100);
            // Waits 1.5 s more, past one further 1-second interval, so a second alert would be
            // recorded and Assert.Single would fail.
            Thread.Sleep(1500);
            checker.Stop();

            var alert = Assert.Single(api.Alerts);
            Assert.Equal("system_check_trigger", alert.Trigger);
            Assert.Equal("Alarm for trigger `web`", alert.Description);
        }
    }
}
