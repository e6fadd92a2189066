using System;
using System.Threading;
using Serilog;

namespace ZenveVia.Common.Tools.Threading
{
    /// <summary>
    /// Runs a call on the current thread and watches it: once it has run longer than the
    /// timeout, the call stack it was started from is reported (to the log, to the callback, or
    /// both), and the call goes on. The running thread is not suspended to walk its stack, since
    /// that can deadlock it.
    /// </summary>
    public static class ThreadProbe
    {
        public enum Mode
        {
            Log,
            Callback,
            Both,
        }

        public class Settings
        {
            public Mode Mode { get; set; }

            public TimeSpan Timeout { get; set; }

            public Action<string> Callback { get; set; }
        }

        public class RunResult<TResult>
        {
            public TResult Value { get; set; }
        }

        public static RunResult<TResult> Run<TService, TResult>(Func<TService, TResult> action, TService service, Settings settings)
        {
            var startStack = Environment.StackTrace;
            using (new Timer(_ => Report(settings, startStack), null, settings.Timeout, System.Threading.Timeout.InfiniteTimeSpan))
            {
                return new RunResult<TResult> { Value = action(service) };
            }
        }

        private static void Report(Settings settings, string stack)
        {
            if (settings.Mode != Mode.Callback)
                Log.Warning("Call runs longer than {timeout}, call stack:\n{callStack}", settings.Timeout, stack);
            if (settings.Mode != Mode.Log)
                settings.Callback?.Invoke(stack);
        }
    }
}
