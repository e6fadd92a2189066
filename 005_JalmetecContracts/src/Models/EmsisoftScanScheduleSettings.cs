/*
 * Wraps one EmsisoftScanSchedule, fixed at construction, with mutable start and end times and a
 * MissedCount counter; nothing here serializes.
 */
using System;

namespace Jalmetec.Contracts.Models
{
    public class EmsisoftScanScheduleSettings
    {
        public EmsisoftScanScheduleSettings(EmsisoftScanSchedule schedule)
        {
            Schedule = schedule;
        }

        public EmsisoftScanSchedule Schedule { get; }

        public DateTime StartTick { get; set; }
        public DateTime EndTick { get; set;  }
        public int MissedCount { get; set; }
    }
}
