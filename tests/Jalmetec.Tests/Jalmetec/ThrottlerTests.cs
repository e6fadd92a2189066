using System;
using System.Threading;
using Jalmetec.Tools;
using Xunit;

namespace Jalmetec.Tests.Part004
{
    // The first call runs at once; later calls run only once the interval since the last run has
    // passed.
    public class ThrottlerTests
    {
        [Fact]
        public void Skips_calls_inside_the_interval_and_runs_after_it()
        {
            var runs = 0;
            var throttler = new Throttler(TimeSpan.FromMilliseconds(300));

            throttler.Throttle(() => runs++);
            throttler.Throttle(() => runs++);
            Assert.Equal(1, runs);

            Thread.Sleep(400);
            throttler.Throttle(() => runs++);
            throttler.Throttle(() => runs++);
            Assert.Equal(2, runs);
        }
    }
}
