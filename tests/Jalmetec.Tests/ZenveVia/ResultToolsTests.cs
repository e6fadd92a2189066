using CSharpFunctionalExtensions;
using ZenveVia.Common.Tools;
using Xunit;

namespace Jalmetec.Tests.Part007
{
    // Merge succeeds only when both succeed and joins both errors.
    public class ResultToolsTests
    {
        [Fact]
        public void Merge_pairs_two_successes_and_joins_the_errors_of_failures()
        {
            // Two successes pair their values into a tuple.
            Assert.Equal((true, "code"), Result.Ok<bool?>(true).Merge(Result.Ok("code")).Value);
            // With one failure, only that side's error is kept.
            Assert.Equal("no flag", Result.Fail<bool?>("no flag").Merge(Result.Ok("code")).Error);
            // Both errors are joined with ", ".
            Assert.Equal("no flag, no code", Result.Fail<bool?>("no flag").Merge(Result.Fail<string>("no code")).Error);
        }
    }
}
