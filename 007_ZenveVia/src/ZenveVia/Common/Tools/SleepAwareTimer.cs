/*
 * Drives several periodic callbacks from one polling System.Threading.Timer, and at each poll
 * decides from the UTC clock which callbacks are due. A chain starts with a static Add, which
 * yields a SleepAwareTimerBuilder; further Add calls append to it, and Create builds the timer
 * with its polling period. At each poll only the due callbacks of the highest priority run. Every
 * due callback is rescheduled, so lower-priority ones that were due skip that round.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Serilog;

namespace ZenveVia.Common.Tools
{
    public class SleepAwareTimer : IDisposable
    {
        /// <summary>
        /// Registration order is kept, so callbacks that share the top priority run in this order.
        /// </summary>
        private readonly List<Callback> callbacks;
        private readonly Timer pollingTimer;

        public static SleepAwareTimerBuilder Add(int priority, TimeSpan timerPeriod, TimerCallback callback)
        {
            return new SleepAwareTimerBuilder(new List<Callback> {new Callback(priority, timerPeriod, null, callback)});
        }

        public static SleepAwareTimerBuilder Add(int priority, TimeSpan timerPeriod, object state,
            TimerCallback callback)
        {
            return new SleepAwareTimerBuilder(new List<Callback> {new Callback(priority, timerPeriod, state, callback)});
        }

        public SleepAwareTimer(List<Callback> callbacks, TimeSpan pollingPeriod)
        {
            // A period equal to the polling period passes; for example, a 500 ms callback with a 1
            // s polling period throws.
            if (callbacks.Any(c => c.TimerPeriod < pollingPeriod))
            {
                throw new ArgumentException("All timer periods must be greater than the polling period.");
            }

            this.callbacks = callbacks;

            // Setting every NextTick to now makes all callbacks due at the first poll, which runs
            // at once because the timer's due time is zero.
            var now = DateTime.UtcNow;
            foreach (var callback in this.callbacks)
            {
                callback.NextTick = now;
            }

            pollingTimer = new Timer(CallbackHandler, null, TimeSpan.Zero, pollingPeriod);
        }

        public void Dispose()
        {
            pollingTimer.Dispose();
        }

        public class Callback
        {
            public Callback(int priority, TimeSpan timerPeriod, object state, TimerCallback timerCallback)
            {
                Priority = priority;
                TimerPeriod = timerPeriod;
                TimerCallback = timerCallback;
                State = state;
            }

            public int Priority { get; }

            public TimeSpan TimerPeriod { get; }

            public TimerCallback TimerCallback { get; }

            public object State { get; }

            public DateTime NextTick { get; set; }
        }

        private void CallbackHandler(object state)
        {
            var now = DateTime.UtcNow;

            var toInvoke = new List<Callback>();
            var highestPriority = int.MinValue;

            foreach (var callback in callbacks.Where(c => now >= c.NextTick))
            {
                // The next tick counts from the poll time, not from the previous tick, so after a
                // long pause a callback fires once rather than catching up: with a 10 min period
                // and an hour without polls, there is one call at the next poll and the next one
                // 10 min later.
                callback.NextTick = now + callback.TimerPeriod;

                // A due callback of lower priority stays rescheduled by the line above even though
                // it is dropped here.
                if (callback.Priority > highestPriority)
                {
                    toInvoke.Clear();
                    toInvoke.Add(callback);
                    highestPriority = callback.Priority;
                }
                else if (callback.Priority == highestPriority)
                {
                    toInvoke.Add(callback);
                }
            }

            foreach (var callback in toInvoke)
            {
                // An exception from one callback is logged, and the remaining callbacks in the
                // list still run.
                try
                {
                    callback.TimerCallback.Invoke(callback.State);
                }
                catch (Exception e)
                {
                    Log.Error(e, "Error raising SleepAwareTimer callback.");
                }
            }
        }
    }

    /// <summary>
    /// Collects callbacks in order for a single timer; Create hands over a copy of the list, so
    /// callbacks added after Create don't reach that timer.
    /// </summary>
    public class SleepAwareTimerBuilder
    {
        private readonly List<SleepAwareTimer.Callback> callbacks;

        /// <summary>
        /// The builder keeps the list it is given and appends to it; each static Add starts it with
        /// a new one-element list.
        /// </summary>
        internal SleepAwareTimerBuilder(List<SleepAwareTimer.Callback> callbacks)
        {
            this.callbacks = callbacks;
        }

        public SleepAwareTimerBuilder Add(int priority, TimeSpan timerPeriod, object state, TimerCallback callback)
        {
            callbacks.Add(new SleepAwareTimer.Callback(priority, timerPeriod, state, callback));
            return this;
        }

        public SleepAwareTimerBuilder Add(int priority, TimeSpan timerPeriod, TimerCallback callback)
        {
            callbacks.Add(new SleepAwareTimer.Callback(priority, timerPeriod, null, callback));
            return this;
        }

        public SleepAwareTimer Create(TimeSpan pollingPeriod)
        {
            return new SleepAwareTimer(callbacks.ToList(), pollingPeriod);
        }
    }
}
