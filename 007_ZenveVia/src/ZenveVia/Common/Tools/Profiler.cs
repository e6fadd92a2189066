using System;
using System.Diagnostics;

namespace ZenveVia.Common.Tools
{
    public static class Profiler
    {
        /// <summary>
        /// Times the block until the returned object is disposed, then hands the elapsed time and
        /// the name to report.
        /// </summary>
        public static IDisposable Measure(string name, Action<TimeSpan, string> report)
        {
            return new Measurement(name, report);
        }

        private class Measurement : IDisposable
        {
            private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
            private readonly string _name;
            private readonly Action<TimeSpan, string> _report;

            public Measurement(string name, Action<TimeSpan, string> report)
            {
                _name = name;
                _report = report;
            }

            public void Dispose()
            {
                _report(_stopwatch.Elapsed, _name);
            }
        }
    }
}
