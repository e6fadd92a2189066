using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Windows.Forms;
using Jalmetec.App;
using Jalmetec.Contracts;
using Jalmetec.Contracts.Models;
using Jalmetec.Service.ClientCommunication;
using Jalmetec.Service.Services;
using Jalmetec.Tests.Part006.Engine;
using Xunit;

namespace Jalmetec.Tests.App
{
    // The tray app's side of the service's calls. The screen ones need an X display (Xvfb).
    public class MonitoringCallbackTests
    {
        [Fact]
        public void ExecuteHiddenAppReturnsTheExitCodeAndBothOutputsAndPassesTheEnvironment()
        {
            // The callback gets no icon here; running a process is expected to work without one.
            var result = new MonitoringCallback(null).ExecuteHiddenApp(TimeSpan.FromSeconds(30), "/bin/sh",
                "-c \"echo $GREETING; echo oops >&2; exit 3\"", new Dictionary<string, string> { { "GREETING", "hello" } });

            // The command exits with 3 and this still holds, so IsCompletedCorrectly means it
            // ended before the timeout, not that it returned 0.
            Assert.True(result.IsCompletedCorrectly);
            Assert.Equal(3, result.ExitCode);
            // stdout and stderr both land in Lines; "hello" also proves GREETING reached the
            // child's environment.
            Assert.Contains(result.Lines, line => line.Text == "hello");
            Assert.Contains(result.Lines, line => line.Text == "oops");
        }

        [Fact]
        public void ExecuteHiddenAppStopsWaitingAtTheTimeout()
        {
            var watch = Stopwatch.StartNew();
            var result = new MonitoringCallback(null).ExecuteHiddenApp(TimeSpan.FromSeconds(1), "/bin/sleep", "10");

            Assert.False(result.IsCompletedCorrectly);
            // Ten seconds of sleep against an 8 s bound: a wait that ignored the 1 s timeout would
            // fail, and slow machines still have 7 s of slack.
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(8), watch.Elapsed.ToString());
        }

        [Fact]
        public void GetThumbnailBytesIsAJpegOfTheScreen200PixelsWide()
        {
            var bytes = new MonitoringCallback(null).GetThumbnailBytes();

            using (var image = Image.FromStream(new MemoryStream(bytes)))
            {
                var screen = SystemInformation.VirtualScreen;
                Assert.Equal(ImageFormat.Jpeg.Guid, image.RawFormat.Guid);
                Assert.Equal(200, image.Width);
                // The height is truncated, not rounded: a 1920×1080 screen gives 1080 × 200/1920 =
                // 112.5, so 112 is expected.
                Assert.Equal((int)(screen.Height * (200.0 / screen.Width)), image.Height);
            }
        }

        [Fact]
        public void AfterSubscribeAndPingTheServiceReachesTheTray()
        {
            // A free port keeps this host from colliding with other tests or a running service.
            var address = $"net.tcp://127.0.0.1:{ServerFixture.FreePort()}/Jalmetec/MonitoringService";
            var binding = new NetTcpBinding(SecurityMode.None);
            var service = new MonitoringService();
            // Hosting this very instance lets the loop below call UpdateShop on the object that
            // took the subscription.
            var host = new ServiceHost(service);
            host.AddServiceEndpoint(typeof(IMonitoringService), binding, address);
            host.Open();
            try
            {
                var (icon, callback, _) = Tray();
                var client = new DuplexChannelFactory<IMonitoringService>(new InstanceContext(callback), binding, address).CreateChannel();
                client.Subscribe();
                client.Ping();

                // Subscribe takes the app's channel on a worker thread: notify until it arrives.
                for (var i = 0; i < 50 && icon.Text != "Synced by the service"; i++)
                {
                    // At most 50 tries of 100 ms, about 5 s, before the assert below fails.
                    service.UpdateShop(null, "Synced by the service", false);
                    Thread.Sleep(100);
                }
                Assert.Equal("Synced by the service", icon.Text);
                Assert.True(icon.Visible);
                ((ICommunicationObject)client).Abort();
            }
            finally
            {
                // Abort in finally frees the port even after a failed assert, without waiting on
                // the open client session.
                host.Abort();
            }
        }

        [Fact]
        public void TheMenuHoldsTheServicesRemoteApplicationsAndAClickRunsOne()
        {
            // The app's own endpoint (002_Jalmetec/App.config, the test host's config).
            var address = "net.tcp://127.0.0.1:8302/Jalmetec/UserRequestService";
            var binding = new NetTcpBinding(SecurityMode.None);
            var storage = new FakeStorage { RemoteApplications = new[] { new RemoteApplication { Title = "Help desk", Application = "https://help.example/", Type = "browser" } } };
            var run = new RecordingRemoteApplications();
            var host = new ServiceHost(new UserRequestService(storage, run, null, null, null));
            host.AddServiceEndpoint(typeof(IUserRequestService), binding, address);
            host.Open();
            try
            {
                var (icon, callback, ui) = Tray();
                callback.UpdateShop(null, "Synced", false);

                Assert.Equal(new[] { "Help desk", "Contact details" }, icon.ContextMenuStrip.Items.Cast<ToolStripItem>().Select(item => item.Text));
                // Send runs the click on the tray thread that owns the menu and blocks until it is
                // done.
                ui.Send(_ => icon.ContextMenuStrip.Items[0].PerformClick(), null);
                // The click reaches the service over the channel, not inline, so the title is
                // awaited for up to 30 s.
                Assert.True(run.Titles.TryTake(out var title, TimeSpan.FromSeconds(30)), "the click didn't reach the service");
                Assert.Equal("Help desk", title);
            }
            finally
            {
                host.Abort();
            }
        }

        // The tray as Program makes it: a NotifyIcon on a thread running the message loop. Mono
        // posts Application.Exit's quit to the first WinForms thread of the process, which here
        // may be another test's, so the loop is left to end with the process.
        static (NotifyIcon, MonitoringCallback, SynchronizationContext) Tray()
        {
            NotifyIcon icon = null;
            MonitoringCallback callback = null;
            SynchronizationContext context = null;
            var ready = new ManualResetEventSlim();
            var ui = new Thread(() =>
            {
                // This context is what ui.Send posts to, so it must belong to the thread that runs
                // the message loop.
                SynchronizationContext.SetSynchronizationContext(context = new WindowsFormsSynchronizationContext());
                icon = new NotifyIcon();
                callback = new MonitoringCallback(icon);
                ready.Set();
                Application.Run();
            });
            // A background thread lets the process end although the loop is never quit.
            ui.IsBackground = true;
            // WinForms needs a single-threaded apartment on the thread that owns the icon and
            // menu.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Assert.True(ready.Wait(TimeSpan.FromSeconds(30)), "no tray icon: the tests need an X display (xvfb-run)");
            return (icon, callback, context);
        }

        class RecordingRemoteApplications : IRemoteApplicationsService
        {
            /// <summary>
            /// RunApplication is called on a service thread while the test blocks in TryTake, hence
            /// a blocking collection.
            /// </summary>
            public readonly BlockingCollection<string> Titles = new BlockingCollection<string>();

            public void RunApplication(string text) => Titles.Add(text);
        }
    }
}
