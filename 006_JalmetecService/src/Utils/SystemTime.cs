/*
 * Implements ITime over the real clock: Now is the local DateTime.Now and timers wrap
 * System.Threading.Timer. All members are explicit interface implementations, so they can be
 * reached only through the interfaces.
 */
using System;
using System.Threading;

namespace Jalmetec.Service.Utils
{
    public sealed class SystemTime : ITime
    {
        DateTime ITimeSource.Now => DateTime.Now;

        ITimer ITimerFactory.CreateTimer(Action callback, TimeSpan dueTime, TimeSpan period)
        {
            // The Timer starts at once with the given due time and period; its callbacks run on
            // thread-pool threads.
            return new SystemTimer(new Timer(_ => callback(), null, dueTime, period));
        }

        ITimer ITimerFactory.CreateTimer<TState>(Action<TState> callback, TState state, TimeSpan dueTime, TimeSpan period)
        {
            return new SystemTimer(new Timer(s => callback((TState)s), state, dueTime, period));
        }

        private sealed class SystemTimer : ITimer
        {
            private readonly Timer _timer;

            public SystemTimer(Timer timer)
            {
                _timer = timer ?? throw new ArgumentNullException(nameof(timer));
            }

            public void Change(TimeSpan dueTime, TimeSpan period)
            {
                _timer.Change(dueTime, period);
            }

            public void Dispose()
            {
                _timer.Dispose();
            }
        }
    }
}
