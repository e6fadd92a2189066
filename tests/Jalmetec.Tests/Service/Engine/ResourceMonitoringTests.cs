using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Jalmetec.Contracts.Models.ResourceMonitoring;
using Jalmetec.Service.Services.ResourceMonitoring;
using Xunit;

namespace Jalmetec.Tests.Part006.Engine
{
    // Reaches WatcherBase's threshold steps; the resources' usage comes from no counters, so it
    // reads 0%.
    class ThresholdWatcher : WatcherBase
    {
        readonly MonitorBase monitor;

        public ThresholdWatcher(MonitorBase monitor, RecordingDirectApi directApi, RecordingServerApi serverApi)
            : base(directApi, serverApi, new FakeStorage(), null)
        {
            this.monitor = monitor;
        }

        protected override MonitorBase Monitor => monitor;

        /// <summary>
        /// No counters are given, so the usage this step sees is 0%.
        /// </summary>
        public void CheckCpu(ResourceState state) => CheckCpuCounters(state, new int[0]);
        public Task Evaluate() => EvaluateResourceStates();
        public Task ClearAlerts() => ClearRmmAlerts();

        /// <summary>
        /// Restart, stop and watch report success without touching any process.
        /// </summary>
        protected override bool TryRestartResources(IEnumerable<ResourceState> notRunningStates) => true;
        protected override bool TryStopResources(IEnumerable<ResourceState> runningStates) => true;
        protected override Task WatchMonitor() => Task.CompletedTask;
    }

    // Usage over the CPU threshold starts a detection; one that lasts the threshold's minutes is
    // alerted once; dropping under the threshold ends it and, with ResolveAlert, clears the alert.
    public class ResourceMonitoringTests
    {
        readonly RecordingDirectApi directApi = new RecordingDirectApi();
        readonly RecordingServerApi serverApi = new RecordingServerApi();
        readonly ResourceState state = new ResourceState("backup.exe", false);

        static ProcessMonitor Monitor(int cpuPercent, int cpuMinutes, ResponseAction action = ResponseAction.CreateAlert, bool resolve = true) =>
            new ProcessMonitor
            {
                Id = 42,
                Name = "Backup",
                MonitorCpuUsage = true,
                ResourceThresholds = new MonitorBase.Thresholds { CpuPercent = cpuPercent, CpuMinutes = cpuMinutes },
                Response = new MonitorBase.ResponseSettings { ResponseAction = action, ResolveAlert = resolve }
            };

        ThresholdWatcher Watch(ProcessMonitor monitor)
        {
            var watcher = new ThresholdWatcher(monitor, directApi, serverApi);
            // Registers the test's state under its resource name so the watcher works on the same
            // object the test inspects.
            watcher.ResourceNameToStateLookup[state.ResourceName] = state;
            return watcher;
        }

        [Fact]
        public void Going_over_the_threshold_keeps_the_first_crossing()
        {
            // A threshold of -1% makes 0% usage a crossing on every check; setting it to 50 below
            // puts 0% under the threshold.
            var monitor = Monitor(-1, 5);
            var watcher = Watch(monitor);

            watcher.CheckCpu(state);
            var first = state.DetectionStates[DetectionType.CpuThreshold];
            watcher.CheckCpu(state);
            // The second crossing keeps the first detection object, so the time the detection
            // started is not reset.
            Assert.Same(first, state.DetectionStates[DetectionType.CpuThreshold]);

            monitor.ResourceThresholds.CpuPercent = 50;
            watcher.CheckCpu(state);
            // Falling under the threshold removes the detection entirely.
            Assert.False(state.DetectionStates.ContainsKey(DetectionType.CpuThreshold));
        }

        [Fact]
        public async Task No_alert_before_the_threshold_minutes()
        {
            // With 5 threshold minutes, a detection that has just started is too young to alert.
            var watcher = Watch(Monitor(-1, 5));
            watcher.CheckCpu(state);

            await watcher.Evaluate();

            Assert.Empty(serverApi.Alerts);
        }

        [Fact]
        public async Task A_lasting_detection_is_alerted_once()
        {
            var watcher = Watch(Monitor(-1, 0));
            watcher.CheckCpu(state);
            // With 0 threshold minutes, the 20 ms pause makes the detection last past the
            // threshold before Evaluate runs.
            Thread.Sleep(20);

            await watcher.Evaluate();
            // The second pass sees HasSentNotification already set and sends nothing more.
            await watcher.Evaluate();

            var alert = Assert.Single(serverApi.Alerts);
            Assert.Equal("resource_monitor", alert.Trigger);
            // The description carries the configured numbers as they stand, -1 and 0.
            Assert.StartsWith("This resource was using over -1% CPU for 0 minutes: backup.exe", alert.Description);
            Assert.Equal(42, alert.Properties.MonitorId);
            Assert.Equal("cpu", alert.Properties.Resources.Resource);
            Assert.Equal(new[] { "backup.exe" }, alert.Properties.ResourceNames.ToArray());
            Assert.True(state.DetectionStates[DetectionType.CpuThreshold].HasSentNotification);
        }

        [Fact]
        public async Task Log_activity_posts_instead_of_alerting()
        {
            var watcher = Watch(Monitor(-1, 0, ResponseAction.LogActivity));
            watcher.CheckCpu(state);
            Thread.Sleep(20);

            await watcher.Evaluate();

            Assert.Empty(serverApi.Alerts);
            Assert.Single(directApi.Activities);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task Dropping_under_the_threshold_clears_a_sent_alert_once_only_with_resolve(bool resolve)
        {
            var monitor = Monitor(-1, 0, resolve: resolve);
            var watcher = Watch(monitor);
            watcher.CheckCpu(state);
            Thread.Sleep(20);
            await watcher.Evaluate();

            monitor.ResourceThresholds.CpuPercent = 50;
            watcher.CheckCpu(state);
            // The second clear must not clear again, so at most one entry is recorded.
            await watcher.ClearAlerts();
            await watcher.ClearAlerts();

            Assert.Equal(resolve ? new[] { ("resource_monitor", 42, "device-1") } : new (string, int, string)[0], directApi.Cleared);
        }

        // The test host is Jalmetec, so both syncs return early; each lock must stay free for one
        // sync at a time.
        [Fact]
        public async Task A_sync_that_returns_early_leaves_its_lock_as_it_was()
        {
            var service = new ResourceMonitoringService(directApi, serverApi, new FakeStorage(), null);

            await service.SyncProcessMonitors(null);
            await service.SyncServiceMonitors(null);

            foreach (var name in new[] { "_processesUpdateLock", "_servicesUpdateLock" })
            {
                // Reads the private semaphores by name; renaming either field breaks this test. A
                // CurrentCount of 1 means the lock was released.
                var semaphore = (SemaphoreSlim)typeof(ResourceMonitoringService).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service);
                Assert.Equal(1, semaphore.CurrentCount);
            }
        }

        // A process that has exited counts as a failed kill; the processes after it are still killed.
        [Fact]
        public void Killing_goes_on_past_an_exited_process()
        {
            // "true" exits at once, so its id names a process that has already ended.
            var exited = Process.Start("true");
            exited.WaitForExit();
            var sleeper = Process.Start("sleep", "30");

            using (var manager = new ResourceLifetimeManager(directApi, new FakeStorage(), null, TimeSpan.FromMinutes(1)))
            {
                // The result is false because one kill failed, yet the sleeper after it must still
                // be killed.
                Assert.False(manager.TryKillProcesses(new[] { exited.Id, sleeper.Id }));
            }

            // The sleeper would otherwise run 30 s; 5 s is enough for it to end after the kill.
            Assert.True(sleeper.WaitForExit(5000));
        }
    }
}
