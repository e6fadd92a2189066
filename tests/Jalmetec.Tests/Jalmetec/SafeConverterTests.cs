using System.Globalization;
using System.Threading;
using Jalmetec.Tools;
using Xunit;

namespace Jalmetec.Tests.Part004
{
    // Text that does not parse converts to 0 instead of throwing.
    public class SafeConverterTests
    {
        [Fact]
        public void Parses_numbers_and_gives_zero_for_anything_else()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                Assert.Equal(12.5, "12.5".ToDouble());
                Assert.Equal(7.25m, "7.25".ToDecimal());
                Assert.Equal(0, "abc".ToDouble());
                Assert.Equal(0m, "".ToDecimal());
                Assert.Equal(0m, ((string)null).ToDecimal());
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
