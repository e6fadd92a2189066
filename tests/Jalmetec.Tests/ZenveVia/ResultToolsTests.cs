using System;
using System.Threading.Tasks;
using CSharpFunctionalExtensions;
using ZenveVia.Common.Tools;
using Xunit;

namespace Jalmetec.Tests.Part007
{
    // Merge succeeds only when both succeed and joins both errors; the Try helpers turn an
    // exception into a failure carrying its message; the bool steps act only on their branch.
    public class ResultToolsTests
    {
        [Fact]
        public void Merge_pairs_two_successes_and_joins_the_errors_of_failures()
        {
            Assert.Equal((true, "code"), Result.Ok<bool?>(true).Merge(Result.Ok("code")).Value);
            Assert.Equal("no flag", Result.Fail<bool?>("no flag").Merge(Result.Ok("code")).Error);
            Assert.Equal("no flag, no code", Result.Fail<bool?>("no flag").Merge(Result.Fail<string>("no code")).Error);
        }

        [Fact]
        public void Try_turns_an_exception_into_its_message_and_passes_a_failed_result_through()
        {
            Assert.Equal(5, ResultExt.Try(() => 5, false).Value);
            Assert.Equal("boom", ResultExt.Try(() => ThrowBoom(), false).Error);
            Assert.Equal("missing", ResultExt.Try(() => Result.Fail<string>("missing"), false, "GetString").Error);
            Assert.Equal("boom", ResultExt.TryAction(() => throw new InvalidOperationException("boom"), false).Error);
        }

        [Fact]
        public async Task TryAsync_turns_an_exception_into_its_message()
        {
            Assert.True((await ResultExt.TryAsync(async () => await Task.Delay(1), false)).IsSuccess);
            Assert.Equal("late", (await ResultExt.TryAsync(async () => { await Task.Delay(1); throw new Exception("late"); }, false)).Error);
            Assert.Equal(3, (await ResultExt.TryAsync(async () => { await Task.Delay(1); return 3; }, false, "x")).Value);
        }

        [Fact]
        public void OnSuccessAndTrue_acts_only_on_a_true_and_OnSuccessAndFalseOrFailure_on_the_rest()
        {
            var calls = 0;
            Assert.False(Result.Ok(true).OnSuccessAndTrue(() => Result.Ok(false)).Value);
            Assert.True(Result.Ok(false).OnSuccessAndTrue(() => { calls++; }).IsSuccess);
            Assert.Equal("e", Result.Fail<bool>("e").OnSuccessAndTrue(() => { calls++; }).Error);
            Assert.Equal(0, calls);

            Result.Ok(true).OnSuccessAndFalseOrFailure(() => { calls++; });
            Assert.Equal(0, calls);
            Result.Ok(false).OnSuccessAndFalseOrFailure(() => { calls++; });
            Result.Fail<bool>("e").OnSuccessAndFalseOrFailure(() => { calls++; });
            Assert.Equal(2, calls);
            Assert.Equal("not saved", Result.Ok(false).OnSuccessAndFalseOrFailure(() => Result.Fail("not saved")).Error);
        }

        private static int ThrowBoom() => throw new InvalidOperationException("boom");
    }
}
