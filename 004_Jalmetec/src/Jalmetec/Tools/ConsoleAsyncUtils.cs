/*
 * Runs an async function on the thread pool and blocks until it yields its result.
 */
using System;
using System.Threading.Tasks;

namespace Jalmetec.Tools
{
    public static class ConsoleAsyncUtils
    {
        public static T ConsoleAwait<T>(Func<Task<T>> asyncFunc)
        {
            return Task.Run(async () => await asyncFunc()).Result;
        }
    }
}
