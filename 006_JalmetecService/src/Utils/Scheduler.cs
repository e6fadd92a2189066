/*
 * Runs a callback once per recurring time window (daily, weekly or monthly), checking the clock on
 * a polling timer rather than firing at exact times. The static Create methods turn a day rule
 * plus start and end times of day into a first window, which may already lie in the past. The
 * constructor normalizes that window and starts the timer. On each poll, CallbackHandler compares
 * the current time with nextStartTick and nextEndTick. Inside the window, it moves the window
 * forward and runs mainCallback. Past the window, it counts polls in missedCall until bootDelay is
 * reached, then moves the window forward and runs missedCallback. Both callbacks receive the newly
 * computed upcoming window, not the one that triggered them.
 */
using System;
using System.Text.RegularExpressions;
using Jalmetec.Contracts.Models;
using Serilog;

namespace Jalmetec.Service.Utils
{
    public class Scheduler : IDisposable
    {
        /// <summary>
        /// Reads the first two colon-separated fields as hours and minutes and ignores any further
        /// fields, so "07:30:45" gives 7 hours 30 minutes; a non-numeric field makes int.Parse
        /// throw.
        /// </summary>
        public static TimeSpan ConvertToTimeSpan(string value)
        {
            var parts = value.Split(':');

            if (parts.Length < 2)
                throw new Exception("Error converting " + value + " to TimeSpan (parts < 2)");

            return new TimeSpan(int.Parse(parts[0]), int.Parse(parts[1]), 0);
        }

        /// <summary>
        /// Accepts an optional sign and a single digit followed by exactly two word characters,
        /// such as "MO", "2TU" or "-1FR"; a two-digit count such as "10MO" does not match.
        /// </summary>
        private static readonly Regex DayOfWeekRegex = new Regex(@"^(?<number>[-]?\d)?(?<day>\w\w)$",
            RegexOptions.Compiled);

        public static DayOfWeek ConvertToDayOfWeek(string value, out int number)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            var match = DayOfWeekRegex.Match(value);
            if (!match.Success)
                throw new ArgumentException("The provided value (" + value + ") is of unsupported form.");


            var dayStr = match.Groups["day"].Value.ToLowerInvariant();
            // If the conversion yields null, number becomes 0, a value the string overload of
            // CreateMonthly rejects.
            number = match.Groups["number"].Value.ToInt32() ?? default;

            switch (dayStr)
            {
                case "mo":
                    return DayOfWeek.Monday;
                case "tu":
                    return DayOfWeek.Tuesday;
                case "we":
                    return DayOfWeek.Wednesday;
                case "th":
                    return DayOfWeek.Thursday;
                case "fr":
                    return DayOfWeek.Friday;
                case "sa":
                    return DayOfWeek.Saturday;
                case "su":
                    return DayOfWeek.Sunday;
                default:
                    throw new ArgumentException("Error converting " + value + " to DayOfWeek");
            }
        }

        /// <summary>
        /// Uses the System.DayOfWeek numbering, where 0 is Sunday and 6 is Saturday, so 1 gives
        /// Monday.
        /// </summary>
        public static DayOfWeek ConvertToDayOfWeek(int value)
        {
            if (value >= 0 && value <= 6)
            {
                return (DayOfWeek) value;
            }

            throw new ArgumentException($"Error converting {value} to DayOfWeek");
        }

        public static Scheduler CreateDaily(
            TimeSpan start, TimeSpan end,
            int interval,
            int bootDelay,
            ITime timeServices,
            Action<DateTime, DateTime> mainCallback,
            Action<DateTime, DateTime> missedCallback
        )
        {
            // The window is placed on today's date even if its times have already passed; in that
            // case the first poll takes the missed path.
            var today = timeServices.Now.Date;
            return new Scheduler(Freq.Daily,
                today.Add(start), today.Add(end),
                interval, bootDelay,
                0, default, 0,
                timeServices, mainCallback, missedCallback);
        }

        public static Scheduler CreateWeekly(
            string byDay, TimeSpan start, TimeSpan end,
            int interval,
            int bootDelay,
            ITime timeServices,
            Action<DateTime, DateTime> callback,
            Action<DateTime, DateTime> missedCallback
        )
        {
            // The ordinal prefix is parsed but discarded, so "2MO" is treated the same as "MO".
            var dayOfWeek = ConvertToDayOfWeek(byDay, out var _);

            return CreateWeekly(dayOfWeek, start, end, interval, bootDelay, timeServices, callback, missedCallback);
        }

        public static Scheduler CreateWeekly(
            int byDay, TimeSpan start, TimeSpan end,
            int interval,
            int bootDelay,
            ITime timeServices,
            Action<DateTime, DateTime> callback,
            Action<DateTime, DateTime> missedCallback
        )
        {
            return CreateWeekly(ConvertToDayOfWeek(byDay), start, end, interval, bootDelay, timeServices,
                callback, missedCallback);
        }

        public static Scheduler CreateWeekly(
            DayOfWeek dayOfWeek,
            TimeSpan start, TimeSpan end,
            int interval, int bootDelay,
            ITime timeServices,
            Action<DateTime, DateTime> callback,
            Action<DateTime, DateTime> missedCallback
        )
        {
            var today = timeServices.Now.Date;
            var counter = 0;

            var targetDay = today;

            // Walks forward from today, with today included, to the first date with the requested
            // weekday. A valid DayOfWeek takes at most six steps; the counter only stops an
            // out-of-range value cast to DayOfWeek from looping forever.
            while (targetDay.DayOfWeek != dayOfWeek)
            {
                targetDay = targetDay.AddDays(1);
                if (counter++ > 7)
                    throw new Exception($"Error searching the day {dayOfWeek} to create weekly Update Scheduler");
            }

            return new Scheduler(Freq.Weekly,
                targetDay.Add(start), targetDay.Add(end),
                interval, bootDelay,
                0, default, 0,
                timeServices, callback, missedCallback);
        }

        public static Scheduler CreateMonthly(
            int byMonthDay, TimeSpan start, TimeSpan end,
            int interval, int bootDelay,
            ITime timeServices,
            Action<DateTime, DateTime> mainCallback,
            Action<DateTime, DateTime> missedCallback
        )
        {
            //create time scheduler based on byMonthDay
            var today = timeServices.Now.Date;
            // -1, or a day beyond the month's length, selects the last day, so 31 in April gives
            // April 30. A value of 0 or below -1 makes the DateTime constructor throw here, before
            // the Scheduler's own range check. The date is in the current month, so a day that has
            // already passed starts on the missed path.
            var monthDays = DateTime.DaysInMonth(today.Year, today.Month);
            var targetDay = byMonthDay == -1 || byMonthDay > monthDays ? monthDays : byMonthDay;

            var targetDate = new DateTime(today.Year, today.Month, targetDay);
            return new Scheduler(Freq.Monthly,
                targetDate.Add(start), targetDate.Add(end),
                interval, bootDelay,
                byMonthDay, default, 0,
                timeServices, mainCallback, missedCallback);
        }

        public static Scheduler CreateMonthly(
            string byDay, TimeSpan start, TimeSpan end,
            int interval,
            int bootDelay,
            ITime timeServices,
            Action<DateTime, DateTime> mainCallback,
            Action<DateTime, DateTime> missedCallback
        )
        {
            int dayNumber;
            var dayOfWeek = ConvertToDayOfWeek(byDay, out dayNumber);

            // Only ordinals 1 to 4 and -1 to -4 are accepted; a number that comes out as 0 is
            // rejected as well.
            if (dayNumber < -4 || dayNumber > 4 || dayNumber == 0)
                throw new ArgumentException("The byDay param (" + byDay + ") should contain the number within range [-4;0) U (0;4]");

            var targetDate = DateTimeUtils.FindNextDayOfWeekFromDate(timeServices.Now.Date, dayOfWeek, dayNumber);

            // byMonthDay is passed as 0 so that later advances take the weekday-ordinal branch of
            // SetNextTicksInterval.
            return new Scheduler(Freq.Monthly,
                targetDate.Add(start), targetDate.Add(end), //NB! these two values have priority over the next one (byMonthDay)
                interval, bootDelay,
                0, dayOfWeek, dayNumber,
                timeServices, mainCallback, missedCallback);
        }

        private readonly Freq freq;
        private readonly Action<DateTime, DateTime> mainCallback;
        private readonly Action<DateTime, DateTime> missedCallback;
        private readonly ITime timeServices;
        private readonly ITimer pollingTimer;

        private readonly int interval;
        private readonly int bootDelay;

        /// <summary>
        /// A nonzero value selects the month-day rule when monthly windows advance: 1 to 31, or -1
        /// for the last day. A value of 0 hands over to byDayOfWeek and byDayNumber.
        /// </summary>
        private readonly int byMonthDay;

        private readonly int byDayNumber;
        private readonly DayOfWeek? byDayOfWeek;

        private DateTime nextStartTick;
        private DateTime nextEndTick;

        /// <summary>
        /// Counts polls seen after nextEndTick; it resets only when the missed callback fires.
        /// </summary>
        private int missedCall;

        public Scheduler(Freq freq,
            DateTime nextStartTick,
            DateTime nextEndTick,
            int interval,
            int bootDelay,
            int byMonthDay,
            DayOfWeek? byDayOfWeek,
            int byDayNumber,
            ITime timeServices,
            Action<DateTime, DateTime> mainCallback,
            Action<DateTime, DateTime> missedCallback
        )
        {
            this.freq = freq;

            if (nextStartTick > nextEndTick)
            {
                // When the end is earlier than the start, the end moves to the start's date and
                // keeps its hour, minute and second; if it is still earlier, the start moves back
                // a day. For example, a 22:00 to 02:00 window on one date becomes 22:00 the
                // previous day to 02:00 that date.
                nextEndTick = new DateTime(
                    nextStartTick.Year, nextStartTick.Month, nextStartTick.Day,
                    nextEndTick.Hour, nextEndTick.Minute, nextEndTick.Second
                );

                if (nextStartTick > nextEndTick)
                {
                    nextStartTick = nextStartTick.AddDays(-1);
                }
            }

            if (nextStartTick > nextEndTick)
            {
                throw new ArgumentException(
                    $"Scheduler: nextStartTick > nextEndTick even after normalization ({nextStartTick}; {nextEndTick}).");
            }

            this.nextStartTick = nextStartTick;
            this.nextEndTick = nextEndTick;

            // With 0 the window advances one period at a time, and each extra unit skips one more
            // period; for example, 1 on a daily schedule gives every other day.
            if (interval < 0)
                throw new ArgumentException("Scheduler: interval should be positive number or zero.");
            this.interval = interval;

            // Number of polls past the window end needed before the missed callback runs; zero or
            // less fires on the first such poll.
            this.bootDelay = bootDelay;

            if (byMonthDay < -1 || byMonthDay > 31)
                throw new ArgumentException("Scheduler: byMonthDay should be [-1; 31]", nameof(byMonthDay));

            this.byMonthDay = byMonthDay;
            this.byDayOfWeek = byDayOfWeek;
            this.byDayNumber = byDayNumber;

            this.timeServices = timeServices;
            this.mainCallback = mainCallback;
            this.missedCallback = missedCallback;

            // Created last because the timer gets a zero first delay, so CallbackHandler may run
            // at once and reads every field set above; after that it polls every five minutes.
            this.pollingTimer = timeServices.CreateTimer(
                x => x.CallbackHandler(),
                this,
                TimeSpan.Zero,
                TimeSpan.FromMinutes(5)
            );
        }

        public void Dispose()
        {
            pollingTimer.Dispose();
        }

        private void CallbackHandler()
        {
            try
            {
                var tickNow = timeServices.Now;

                // With five-minute polls, a window shorter than the gap between two polls can be
                // stepped over entirely and is then handled by the missed branch.
                if (tickNow >= nextStartTick && tickNow <= nextEndTick)
                {
                    // The ticks advance before the callback, so mainCallback receives the next
                    // window, and an exception thrown by the callback does not make the same
                    // window run again.
                    SetNextTicks();
                    mainCallback(nextStartTick, nextEndTick);
                }
                else if (tickNow > nextEndTick)
                {
                    missedCall++;
                    if (missedCall >= bootDelay)
                    {
                        missedCall = 0;
                        // Each firing advances only interval + 1 periods. After an outage that
                        // misses several windows, the window catches up one step per bootDelay
                        // cycle of polls until it is no longer behind the clock.
                        SetNextTicks();
                        missedCallback(nextStartTick, nextEndTick);
                    }
                }
                else
                {
                    // too soon for the next event, let's wait
                }
            }
            catch (Exception e)
            {
                // Errors from the callbacks or from advancing the ticks are logged and not
                // rethrown out of the timer callback.
                Log.Error(e, $"Scheduler: Error in callback handler.");
            }
        }

        private void SetNextTicks()
        {
            // Runs interval + 1 single-period steps; for example, interval 2 on a weekly schedule
            // moves both ticks 21 days.
            for (var i = 0; i < interval + 1; i++)
            {
                SetNextTicksInterval();
            }
        }

        private void SetNextTicksInterval()
        {
            switch (freq)
            {
                case Freq.Daily:
                {
                    nextStartTick = nextStartTick.AddDays(1);
                    nextEndTick = nextEndTick.AddDays(1);
                    break;
                }

                case Freq.Weekly:
                {
                    nextStartTick = nextStartTick.AddDays(7);
                    nextEndTick = nextEndTick.AddDays(7);
                    break;
                }

                case Freq.Monthly:
                {
                    if (byMonthDay != 0)
                    {
                        // Keeps byMonthDay within the target month. For example, 31 after January
                        // gives February 28 or 29. A window that crosses midnight ends on the next
                        // day.
                        var monthDate = nextStartTick.AddMonths(1);

                        // The day is recomputed from byMonthDay rather than carried over, so a
                        // clamped date does not drift: with 31, April 30 is followed by May 31.
                        var year = monthDate.Year;
                        var month = monthDate.Month;
                        var monthDays = DateTime.DaysInMonth(year, month);
                        var day = byMonthDay == -1 || byMonthDay > monthDays ? monthDays : byMonthDay;

                        nextStartTick = new DateTime(
                            year, month, day,
                            nextStartTick.Hour, nextStartTick.Minute, nextStartTick.Second);
                        nextEndTick = new DateTime(
                            year, month, day,
                            nextEndTick.Hour, nextEndTick.Minute, nextEndTick.Second);
                        if (nextEndTick < nextStartTick)
                            nextEndTick = nextEndTick.AddDays(1);
                    }
                    else if (byDayOfWeek.HasValue && byDayNumber != 0)
                    {
                        // The search starts the day after the current start, so the same date
                        // cannot be found again. Seconds are dropped from both ticks, and a window
                        // that crosses midnight ends on the next day.
                        var tomorrow = nextStartTick.AddDays(1);
                        var nextEventAtDate = DateTimeUtils.FindNextDayOfWeekFromDate(tomorrow, byDayOfWeek.Value, byDayNumber);
                        nextStartTick = nextEventAtDate.Add(new TimeSpan(nextStartTick.Hour, nextStartTick.Minute, 0));
                        nextEndTick = nextEventAtDate.Add(new TimeSpan(nextEndTick.Hour, nextEndTick.Minute, 0));
                        if (nextEndTick < nextStartTick)
                            nextEndTick = nextEndTick.AddDays(1);
                    }
                    else
                    {
                        // The ticks are left unchanged here, so a window that matched keeps
                        // matching on later polls.
                        Log.Error("Scheduler: Error setting the next ticks (byMonthDay/byDayOfWeek/byDayNumber are not set)");
                    }

                    break;
                }

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
