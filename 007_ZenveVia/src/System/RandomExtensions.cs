/*
 * Scales a long or a TimeSpan by a random factor: either 1 ± variance or a value between two
 * bounds. The TimeSpan overloads go through the long ones using ticks.
 */
namespace System
{
    public static class RandomExtensions
    {
        public static long Variate(this long @this, Random random, double variance)
        {
            // NextDouble lies in [0,1), so the factor lies in [1-variance, 1+variance). For 1000
            // with variance 0.1 the result is 900..1099 after the cast truncates.
            return (long) (@this * (1 + variance * (2 * random.NextDouble() - 1)));
        }

        public static long Variate(this long @this, Random random, double leftBound, double rightBound)
        {
            return (long) (@this * (leftBound + (rightBound - leftBound) * random.NextDouble()));
        }

        public static TimeSpan Variate(this TimeSpan @this, Random random, double variance)
        {
            return new TimeSpan(Variate(@this.Ticks, random, variance));
        }

        public static TimeSpan Variate(this TimeSpan @this, Random random, double leftBound, double rightBound)
        {
            return new TimeSpan(Variate(@this.Ticks, random, leftBound, rightBound));
        }
    }
}
