/*
 * Multiplies TimeSpans by integer or floating factors through their ticks. It also renders a span
 * as words listing only its positive components, from days down to milliseconds.
 */
using System.Collections.Generic;

namespace System
{
    public static class TimeSpanExtensions
    {
        public static TimeSpan Multiply(this TimeSpan span, int factor)
        {
            return new TimeSpan(span.Ticks * factor);
        }

        public static TimeSpan Multiply(this TimeSpan span, float factor)
        {
            // The cast truncates fractional ticks toward zero, here and in the double overload.
            return new TimeSpan((long)(span.Ticks * factor));
        }

        public static TimeSpan Multiply(this TimeSpan span, double factor)
        {
            return new TimeSpan((long)(span.Ticks * factor));
        }

        public static string ToHumanReadableString(this TimeSpan span)
        {
            // Parts are added only when positive, so zero and negative spans give an empty string
            // and sub-millisecond ticks are dropped. For example, 90 seconds gives "1 minute 30
            // seconds".
            var strings = new List<string>();

            if (span.Days > 0)
            {
                var postfix = span.Days == 1 ? "" : "s";
                strings.Add($"{span.Days} day{postfix}");
            }

            if (span.Hours > 0)
            {
                var postfix = span.Hours == 1 ? "" : "s";
                strings.Add($"{span.Hours} hour{postfix}");
            }

            if (span.Minutes > 0)
            {
                var postfix = span.Minutes == 1 ? "" : "s";
                strings.Add($"{span.Minutes} minute{postfix}");
            }

            if (span.Seconds > 0)
            {
                var postfix = span.Seconds == 1 ? "" : "s";
                strings.Add($"{span.Seconds} second{postfix}");
            }

            if (span.Milliseconds > 0)
            {
                var postfix = span.Milliseconds == 1 ? "" : "s";
                strings.Add($"{span.Milliseconds} millisecond{postfix}");
            }

            return string.Join(" ", strings);
        }
    }
}
