/*
 * Runs a delegate on a new thread set to the single-threaded apartment and returns a Task for it.
 * The Task completes with the delegate's result or faults with the exception it threw. Each call
 * starts its own thread, which ends when the delegate returns.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZenveVia.Common.Tools
{
    public static class TaskUtils
    {
        public static Task StartSTATask(Action action)
        {
            var tcs = new TaskCompletionSource<object>();
            var thread = new Thread(() =>
            {
                try
                {
                    action();
                    tcs.SetResult(null);
                }
                catch (Exception e)
                {
                    tcs.SetException(e);
                }
            });
            // The apartment state must be set before Start, because a running thread can no longer
            // change it.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();

            return tcs.Task;
        }

        public static Task<T> StartSTATask<T>(Func<T> func)
        {
            var tcs = new TaskCompletionSource<T>();
            var thread = new Thread(() =>
            {
                try
                {
                    tcs.SetResult(func());
                }
                catch (Exception e)
                {
                    tcs.SetException(e);
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();

            return tcs.Task;
        }
    }
}
