/*
 * Builds daily schedulers with defaults. When no ITime is given it uses a new SystemTime, and when
 * no missed callback is given it uses a do-nothing delegate, so the missed path always has
 * something to call.
 */
using System;
using System.Runtime;
using System.Security;

namespace Jalmetec.Service.Utils
{
    public class SchedulerFactory : ISchedulerFactory
    {
        public Scheduler CreateDaily(
            TimeSpan start,
            TimeSpan end,
            Action<DateTime, DateTime> mainCallback,
            Action<DateTime, DateTime> missedCallback = null,
            int interval = 0,
            int bootDelay = 0,
            ITime timeServices = null
        )
        {
            void Noop(DateTime d1, DateTime d2)
            {
            }

            return Scheduler.CreateDaily(start, end, interval, bootDelay,
                timeServices ?? new SystemTime(),
                mainCallback, missedCallback ?? Noop);
        }
    }
}
