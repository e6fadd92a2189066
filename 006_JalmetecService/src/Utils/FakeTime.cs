/*
 * Provides an ITime whose clock moves only when Advance is called. Its timers fire synchronously
 * on the calling thread, during Advance or Change. Each ManualTimer subscribes to the private
 * TimeChanged event and, whenever the clock moves, compares Now with its next due time.
 */
using System;
using System.Threading;

namespace Jalmetec.Service.Utils
{
    public sealed class FakeTime : ITime
    {
        /// <summary>
        /// Now starts at default(DateTime).
        /// </summary>
        public FakeTime()
        {
	    }

        public FakeTime(DateTime initial)
        {
            Now = initial;
        }

        public void Advance(TimeSpan increment)
        {
            Now += increment;
	        TimeChanged?.Invoke();
        }

        /// <summary>
        /// Steps one increment at a time, so a periodic timer can fire once per step; a count of
        /// zero or less does nothing.
        /// </summary>
        public void Advance(TimeSpan increment, int count) {
            while ((count--) > 0) {
                Advance(increment);
            }
        }

        public DateTime Now { get; private set; }

        public ITimer CreateTimer(Action callback, TimeSpan dueTime, TimeSpan period)
        {
            return new ManualTimer(this, callback, dueTime, period);
        }

        public ITimer CreateTimer<TState>(Action<TState> callback, TState state, TimeSpan dueTime, TimeSpan period)
        {
            return new ManualTimer(this, () => callback(state), dueTime, period);
        }

        public sealed class ManualTimer : ITimer
        {
            private readonly FakeTime _owner;
            private readonly Action _callback;
            
            private DateTime _next;
            private long _period;
            private bool _disabled;

            public ManualTimer(FakeTime owner, Action callback, TimeSpan dueTime, TimeSpan period)
            {
                _owner = owner;
                _callback = callback;
                // Change runs before the subscription, so a due time of zero fires the callback
                // inside the constructor.
                Change(dueTime, period);
                // Dispose unsubscribes it again, so the owner keeps no disposed timer.
                _owner.TimeChanged += CheckTimeHasCome;
            }

            public void Change(TimeSpan dueTime, TimeSpan period)
            {
                // InfiniteTimeSpan disables the timer but leaves the previous due time and period
                // in place.
                if (dueTime == Timeout.InfiniteTimeSpan)
                {
                    _disabled = true;
                }
                else
                {
                    _next = _owner.Now + dueTime;
                    _period = period.Ticks;
                    _disabled = false;
                }

                CheckTimeHasCome();
            }

            private void CheckTimeHasCome()
            {
                if (_disabled)
                {
                    return;
                }

                var now = _owner.Now;
                if (now < _next)
                {
                    return;
                }

                // The callback runs at most once per check, even if several periods have passed.
                _callback();
                if (_period <= 0)
                {
                    return;
                }

                // The due time jumps past now: with next at 10s, a 3s period and now at 17s, diff
                // is 7s and times is 2, so next becomes 10s + 9s = 19s.
                var diff = now - _next;
                var times = diff.Ticks / _period;
                _next = _next.AddTicks(_period * (times+1));
            }

            public void Dispose()
            {
                _disabled = true;
                _owner.TimeChanged -= CheckTimeHasCome;
            }
        }

        /// <summary>
        /// Raised after each single Advance step; handlers run in the order they subscribed.
        /// </summary>
        private event Action TimeChanged;
    }
}
