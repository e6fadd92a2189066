// Stands in for the CSharpFunctionalExtensions 1.x extension methods (OnSuccess, OnFailure, OnBoth,
// OnSuccessTry, OnFailureCompensate and their Task forms), written from this project's callers.
// A step runs only on success (OnFailure only on failure); a failure passes its error along unchanged.
using System;
using System.Threading.Tasks;

namespace CSharpFunctionalExtensions
{
    public static class ResultExtensions
    {
        // Result

        public static Result OnSuccess(this Result result, Action action)
        {
            if (result.IsSuccess)
                action();
            return result;
        }

        public static Result OnSuccess(this Result result, Func<Result> func) => result.IsSuccess ? func() : result;

        public static Result OnFailure(this Result result, Action<string> action)
        {
            if (result.IsFailure)
                action(result.Error);
            return result;
        }

        public static K OnBoth<K>(this Result result, Func<Result, K> func) => func(result);

        // Result<T>

        public static Result<T> OnSuccess<T>(this Result<T> result, Action<T> action)
        {
            if (result.IsSuccess)
                action(result.Value);
            return result;
        }

        public static Result<K> OnSuccess<T, K>(this Result<T> result, Func<T, K> func) =>
            result.IsSuccess ? Result.Ok(func(result.Value)) : Result.Fail<K>(result.Error);

        public static Result OnSuccess<T>(this Result<T> result, Func<T, Result> func) =>
            result.IsSuccess ? func(result.Value) : Result.Fail(result.Error);

        public static Result<K> OnSuccess<T, K>(this Result<T> result, Func<T, Result<K>> func) =>
            result.IsSuccess ? func(result.Value) : Result.Fail<K>(result.Error);

        /// <summary>The Result&lt;K, E&gt; error is turned into text (see Result&lt;T, E&gt;).</summary>
        public static Result<K> OnSuccess<T, K, E>(this Result<T> result, Func<T, Result<K, E>> func) =>
            result.IsSuccess ? func(result.Value).WithTextError() : Result.Fail<K>(result.Error);

        public static async Task<Result<T>> OnSuccess<T>(this Result<T> result, Func<T, Task> func)
        {
            if (result.IsSuccess)
                await func(result.Value);
            return result;
        }

        public static async Task<Result<K>> OnSuccess<T, K>(this Result<T> result, Func<T, Task<K>> func) =>
            result.IsSuccess ? Result.Ok(await func(result.Value)) : Result.Fail<K>(result.Error);

        public static async Task<Result> OnSuccess<T>(this Result<T> result, Func<T, Task<Result>> func) =>
            result.IsSuccess ? await func(result.Value) : Result.Fail(result.Error);

        public static Result<T> OnFailure<T>(this Result<T> result, Action action)
        {
            if (result.IsFailure)
                action();
            return result;
        }

        public static Result<T> OnFailure<T>(this Result<T> result, Action<string> action)
        {
            if (result.IsFailure)
                action(result.Error);
            return result;
        }

        public static K OnBoth<T, K>(this Result<T> result, Func<Result<T>, K> func) => func(result);

        /// <summary>Like OnSuccess, but an exception thrown by the step becomes a failure with its message.</summary>
        public static Result OnSuccessTry<T>(this Result<T> result, Action<T> action) =>
            result.IsSuccess ? Result.Try(() => action(result.Value)) : Result.Fail(result.Error);

        public static Result<K> OnSuccessTry<T, K>(this Result<T> result, Func<T, K> func) =>
            result.IsSuccess ? Result.Try(() => func(result.Value)) : Result.Fail<K>(result.Error);

        /// <summary>On failure the result of func(error) replaces this one.</summary>
        public static Result<T> OnFailureCompensate<T>(this Result<T> result, Func<string, Result<T>> func) =>
            result.IsFailure ? func(result.Error) : result;

        // Result<T, E>

        public static Result<T, E> OnSuccess<T, E>(this Result<T, E> result, Action<T> action)
        {
            if (result.IsSuccess)
                action(result.Value);
            return result;
        }

        public static Result<T, E> OnFailure<T, E>(this Result<T, E> result, Action<E> action)
        {
            if (result.IsFailure)
                action(result.Error);
            return result;
        }

        // Task<Result>

        public static async Task<Result> OnSuccess(this Task<Result> task, Action action) => (await task).OnSuccess(action);

        public static async Task<Result> OnSuccess(this Task<Result> task, Func<Result> func) => (await task).OnSuccess(func);

        public static async Task<Result> OnSuccess(this Task<Result> task, Func<Task<Result>> func)
        {
            var result = await task;
            return result.IsSuccess ? await func() : result;
        }

        public static async Task<Result> OnFailure(this Task<Result> task, Action<string> action) => (await task).OnFailure(action);

        // Task<Result<T>>

        public static async Task<Result<T>> OnSuccess<T>(this Task<Result<T>> task, Action<T> action) => (await task).OnSuccess(action);

        public static async Task<Result> OnSuccess<T>(this Task<Result<T>> task, Func<T, Result> func) => (await task).OnSuccess(func);

        public static async Task<Result<K>> OnSuccess<T, K, E>(this Task<Result<T>> task, Func<T, Result<K, E>> func) => (await task).OnSuccess(func);

        public static async Task<Result> OnSuccess<T>(this Task<Result<T>> task, Func<T, Task<Result>> func) => await (await task).OnSuccess(func);

        public static async Task<Result<K>> OnSuccess<T, K>(this Task<Result<T>> task, Func<T, Task<Result<K>>> func)
        {
            var result = await task;
            return result.IsSuccess ? await func(result.Value) : Result.Fail<K>(result.Error);
        }

        public static async Task<Result<T>> OnFailure<T>(this Task<Result<T>> task, Action<string> action) => (await task).OnFailure(action);

        // Task<Result<T, E>>

        public static async Task<Result<K, E>> OnSuccess<T, K, E>(this Task<Result<T, E>> task, Func<T, K> func)
        {
            var result = await task;
            return result.IsSuccess ? Result.Ok<K, E>(func(result.Value)) : Result.Fail<K, E>(result.Error);
        }

        public static async Task<Result<K, E>> OnSuccess<T, K, E>(this Task<Result<T, E>> task, Func<T, Result<K, E>> func)
        {
            var result = await task;
            return result.IsSuccess ? func(result.Value) : Result.Fail<K, E>(result.Error);
        }

        public static async Task<Result<K, E>> OnSuccess<T, K, E>(this Task<Result<T, E>> task, Func<T, Task<Result<K, E>>> func)
        {
            var result = await task;
            return result.IsSuccess ? await func(result.Value) : Result.Fail<K, E>(result.Error);
        }

        public static async Task<Result<T, E>> OnFailure<T, E>(this Task<Result<T, E>> task, Action<E> action) => (await task).OnFailure(action);
    }
}
