/*
 * Adapts HTTP responses and CSharpFunctionalExtensions results. An HTTP status becomes a Result,
 * results deconstruct into tuples, and two results merge into one. Failures are carried as error
 * strings rather than thrown past the caller.
 */
using CSharpFunctionalExtensions;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;

namespace ZenveVia.Common.Tools
{
	public static class ResponseToResult
	{
		public static Result ToResult(this HttpResponseMessage response)
		{
			try
			{
				// Any non-success status throws here, so its exception message becomes the
				// failure's error text.
				response.EnsureSuccessStatusCode();
				return Result.Ok();
			}
			catch (Exception exc)
			{
				Serilog.Log.Error(exc, "Error");
				return Result.Fail(exc.Message);
			}
		}
	}

	public static class ResultDeconstruction
	{
		public static void Deconstruct(this Result result, out bool isSuccess, out bool isFailure)
		{
			isSuccess = result.IsSuccess;
			isFailure = result.IsFailure;
		}

		public static void Deconstruct(this Result result, out bool isSuccess, out bool isFailure, out string? error)
		{
			isSuccess = result.IsSuccess;
			isFailure = result.IsFailure;
			// Error and Value are read only on the matching outcome, because the library throws
			// when either is read on the wrong side. The unused slot gets null or default.
			error = result.IsFailure ? result.Error : null;
		}

		public static void Deconstruct<T>(this Result<T> result, out bool isSuccess, out bool isFailure, out T? value)
		{
			isSuccess = result.IsSuccess;
			isFailure = result.IsFailure;
			value = result.IsSuccess ? result.Value : default;
		}

		public static void Deconstruct<T>(this Result<T> result, out bool isSuccess, out bool isFailure, out T? value, out string? error)
		{
			isSuccess = result.IsSuccess;
			isFailure = result.IsFailure;
			value = result.IsSuccess ? result.Value : default;
			error = result.IsFailure ? result.Error : null;
		}
	}

	public static class ResultOtherExtensions
	{
		public static T GetValueOrDefault<T>(this Result<T> result, T @default = default) =>
			result.IsSuccess ? result.Value : @default;

		public static Result<(T1, T2)> Merge<T1, T2>(this Result<T1> result1, Result<T2> result2)
		{
			var statuses = new Result[] { result1, result2 };
			if (statuses.All(r => r.IsSuccess))
				return Result.Ok((result1.Value, result2.Value));
			// Only the failed inputs contribute, in order. With errors "a" and "b" the message is
			// "a, b"; if only the second fails, it is just "b".
			return Result.Fail<(T1, T2)>(string.Join(", ", statuses.Where(r => r.IsFailure).Select(r => r.Error)));
		}

		public static Result<T> ToResult<T>(this T value) => Result.Ok(value);

	}
}
