/*
 * Implements ITimeSpanProvider by forwarding each unit to the matching TimeSpan factory, so each
 * method behaves just as that factory does, including throwing for NaN or for values beyond the
 * TimeSpan range.
 */
using System;

namespace ZenveVia.Common.Tools
{
    public class TimeSpanProvider : ITimeSpanProvider
    {
        public TimeSpan FromMilliseconds(double value)
        {
            return TimeSpan.FromMilliseconds(value);
        }

        public TimeSpan FromSeconds(double value)
        {
            return TimeSpan.FromSeconds(value);
        }

        public TimeSpan FromMinutes(double value)
        {
            return TimeSpan.FromMinutes(value);
        }

        public TimeSpan FromHours(double value)
        {
            return TimeSpan.FromHours(value);
        }

        public TimeSpan FromDays(double value)
        {
            return TimeSpan.FromDays(value);
        }
    }
}
