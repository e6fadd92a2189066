using System;

namespace Jalmetec.Contracts.Models.ResourceMonitoring
{
    /// <summary>
    /// When a condition was first seen, and whether it has been reported.
    /// </summary>
    public class DetectionState
    {
        public DateTimeOffset FirstDetected { get; } = DateTimeOffset.Now;

        public bool HasSentNotification { get; set; }
    }
}
