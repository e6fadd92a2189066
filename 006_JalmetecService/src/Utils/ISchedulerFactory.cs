/*
 * Creates a daily Scheduler between start and end times. The missed callback, interval, boot delay
 * and time source are optional.
 */
using System;

namespace Jalmetec.Service.Utils
{
    public interface ISchedulerFactory
    {
        Scheduler CreateDaily(TimeSpan start, TimeSpan end, Action<DateTime, DateTime> mainCallback, Action<DateTime, DateTime> missedCallback = null, int interval = 0, int bootDelay = 0, ITime timeServices = null);
    }
}
