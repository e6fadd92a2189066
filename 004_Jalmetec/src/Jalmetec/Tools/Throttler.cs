using System;
using System.Diagnostics;

namespace Jalmetec.Tools
{
    public class Throttler
    {
        private readonly int _milliseconds;
        private Stopwatch _lastRun;

        public Throttler(int milliseconds)
        {
            _milliseconds = milliseconds;
        }

        public Throttler(TimeSpan timeSpan) : this((int)timeSpan.TotalMilliseconds)
        {
        }

        public void Throttle(Action action)
        {
            if (_lastRun == null)
            {
                _lastRun = new Stopwatch();
                _lastRun.Start();
                action();
            }
            else
            {
                if (_lastRun.ElapsedMilliseconds < _milliseconds)
                {
                    return;
                }
                _lastRun.Restart();
                action();
            }
        }
    }
}
