using System;
using System.Threading.Tasks;
using CSharpFunctionalExtensions;
using Serilog;

namespace ZenveVia.Common.Tools
{
    /// <summary>
    /// Runs a call and turns an exception into a failed Result carrying the exception message.
    /// With logError the exception (or, for calls that return a Result, the failure) is logged as
    /// an error under the given name.
    /// </summary>
    public static class ResultExt
    {
        public static Result<T> Try<T>(Func<T> func, bool logError = true, string name = null) =>
            Result.Try(func, ErrorHandler(logError, name));

        public static Result<T> Try<T>(Func<Result<T>> func, bool logError = true, string name = null)
        {
            try
            {
                var result = func();
                if (result.IsFailure && logError)
                    Log.Error("{name} failed: {error}", name, result.Error);
                return result;
            }
            catch (Exception e)
            {
                return Result.Fail<T>(ErrorHandler(logError, name)(e));
            }
        }

        public static Result TryAction(Action action, bool logError = true, string name = null) =>
            Result.Try(action, ErrorHandler(logError, name));

        public static async Task<Result> TryAsync(Func<Task> func, bool logError = true, string name = null)
        {
            try
            {
                await func();
                return Result.Ok();
            }
            catch (Exception e)
            {
                return Result.Fail(ErrorHandler(logError, name)(e));
            }
        }

        public static async Task<Result<T>> TryAsync<T>(Func<Task<T>> func, bool logError = true, string name = null)
        {
            try
            {
                return Result.Ok(await func());
            }
            catch (Exception e)
            {
                return Result.Fail<T>(ErrorHandler(logError, name)(e));
            }
        }

        /// <summary>
        /// Error handler for Result.Try: logs the exception as a warning and gives its message.
        /// </summary>
        public static Func<Exception, string> LogWarning(string name = null)
        {
            return e =>
            {
                Log.Warning(e, "{name} failed", name);
                return e.Message;
            };
        }

        /// <summary>
        /// Error handler for Result.Try: logs the exception as an error and gives its message.
        /// </summary>
        public static Func<Exception, string> LogError(string name = null)
        {
            return e =>
            {
                Log.Error(e, "{name} failed", name);
                return e.Message;
            };
        }

        /// <summary>
        /// Runs func only on a successful true; false and failures pass through.
        /// </summary>
        public static Result<bool> OnSuccessAndTrue(this Result<bool> result, Func<Result<bool>> func)
        {
            return result.IsSuccess && result.Value ? func() : result;
        }

        public static Result<bool> OnSuccessAndTrue(this Result<bool> result, Action action)
        {
            if (result.IsSuccess && result.Value)
                action();
            return result;
        }

        /// <summary>
        /// Runs func on a successful false or on a failure; a true passes through. A failure of
        /// func becomes the result.
        /// </summary>
        public static Result<bool> OnSuccessAndFalseOrFailure(this Result<bool> result, Func<Result> func)
        {
            if (result.IsSuccess && result.Value)
                return result;
            var funcResult = func();
            return funcResult.IsFailure ? Result.Fail<bool>(funcResult.Error) : result;
        }

        public static Result<bool> OnSuccessAndFalseOrFailure(this Result<bool> result, Action action)
        {
            if (result.IsFailure || !result.Value)
                action();
            return result;
        }

        private static Func<Exception, string> ErrorHandler(bool logError, string name) =>
            logError ? LogError(name) : e => e.Message;
    }
}
