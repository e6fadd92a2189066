using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;

namespace Jalmetec.Contracts.Models.ResourceMonitoring
{
    /// <summary>
    /// Run-time state of one watched process or service: its counters, last readings and
    /// open detections.
    /// </summary>
    public class ResourceState
    {
        /// <summary>
        /// The name and the kill-or-restart flag are fixed at construction; the readings below
        /// change as checks run.
        /// </summary>
        public ResourceState(string resourceName, bool shouldKillOrRestart)
        {
            ResourceName = resourceName;
            ShouldKillOrRestart = shouldKillOrRestart;
        }

        public string ResourceName { get; }

        public bool ShouldKillOrRestart { get; }

        /// <summary>
        /// The counter lists start empty, not null, unless replaced through the setter.
        /// </summary>
        public List<PerformanceCounter> CpuCounters { get; set; } = new List<PerformanceCounter>();

        public List<PerformanceCounter> MemoryCounters { get; set; } = new List<PerformanceCounter>();

        public float LastCpuPercent { get; set; }

        public float LastMemoryPercent { get; set; }

        /// <summary>
        /// ConcurrentDictionary allows updates from several threads without outside locking. It
        /// holds at most one DetectionState per DetectionType.
        /// </summary>
        public ConcurrentDictionary<DetectionType, DetectionState> DetectionStates { get; } =
            new ConcurrentDictionary<DetectionType, DetectionState>();
    }
}
