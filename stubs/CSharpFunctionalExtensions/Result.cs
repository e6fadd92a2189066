// Stands in for the CSharpFunctionalExtensions 1.x API (Result, Result<T>, Result<T, E>), written from
// this project's callers. Value of a failed result and Error of a successful one throw.
using System;
using System.Linq;

namespace CSharpFunctionalExtensions
{
    public readonly struct Result
    {
        private readonly string _error;

        private Result(bool isFailure, string error)
        {
            IsFailure = isFailure;
            _error = error;
        }

        public bool IsFailure { get; }
        public bool IsSuccess => !IsFailure;
        public string Error => IsFailure ? _error : throw new InvalidOperationException("There is no error for a successful result.");

        public static Result Ok() => new Result(false, null);
        /// <summary>
        /// This stub accepts a null or empty error, while the library's Fail throws
        /// ArgumentNullException for it.
        /// </summary>
        public static Result Fail(string error) => new Result(true, error);
        public static Result<T> Ok<T>(T value) => new Result<T>(false, value, null);
        public static Result<T> Fail<T>(string error) => new Result<T>(true, default, error);
        public static Result<T, E> Ok<T, E>(T value) => new Result<T, E>(false, value, default);
        public static Result<T, E> Fail<T, E>(E error) => new Result<T, E>(true, default, error);

        /// <summary>An exception becomes a failure carrying errorHandler's text, or the exception message.</summary>
        public static Result Try(Action action, Func<Exception, string> errorHandler = null)
        {
            try
            {
                action();
                return Ok();
            }
            catch (Exception e)
            {
                return Fail(errorHandler != null ? errorHandler(e) : e.Message);
            }
        }

        public static Result<T> Try<T>(Func<T> func, Func<Exception, string> errorHandler = null)
        {
            try
            {
                return Ok(func());
            }
            catch (Exception e)
            {
                return Fail<T>(errorHandler != null ? errorHandler(e) : e.Message);
            }
        }

        /// <summary>Succeeds when all succeed; otherwise fails with the failures' errors joined by ", ".</summary>
        public static Result Combine(params Result[] results)
        {
            var failures = results.Where(r => r.IsFailure).ToList();
            return failures.Count == 0 ? Ok() : Fail(string.Join(", ", failures.Select(r => r.Error)));
        }

        internal static string ErrorText(object error) => error is Exception e ? e.Message : error?.ToString();
    }

    public readonly struct Result<T>
    {
        private readonly T _value;
        private readonly string _error;

        internal Result(bool isFailure, T value, string error)
        {
            IsFailure = isFailure;
            _value = value;
            _error = error;
        }

        public bool IsFailure { get; }
        public bool IsSuccess => !IsFailure;
        public T Value => IsSuccess ? _value : throw new InvalidOperationException("There is no value for a failed result.");
        public string Error => IsFailure ? _error : throw new InvalidOperationException("There is no error for a successful result.");

        public static implicit operator Result(Result<T> result) => result.IsSuccess ? Result.Ok() : Result.Fail(result.Error);
    }

    public readonly struct Result<T, E>
    {
        private readonly T _value;
        private readonly E _error;

        internal Result(bool isFailure, T value, E error)
        {
            IsFailure = isFailure;
            _value = value;
            _error = error;
        }

        public bool IsFailure { get; }
        public bool IsSuccess => !IsFailure;
        public T Value => IsSuccess ? _value : throw new InvalidOperationException("There is no value for a failed result.");
        public E Error => IsFailure ? _error : throw new InvalidOperationException("There is no error for a successful result.");

        /// <summary>The error becomes text: an exception's message, otherwise its ToString().</summary>
        public static explicit operator Result(Result<T, E> result) => result.IsSuccess ? Result.Ok() : Result.Fail(Result.ErrorText(result.Error));

        internal Result<T> WithTextError() => IsSuccess ? Result.Ok(_value) : Result.Fail<T>(Result.ErrorText(_error));
    }
}
