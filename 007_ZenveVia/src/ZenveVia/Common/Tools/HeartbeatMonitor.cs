using System;
using System.Threading;
using Serilog;

namespace ZenveVia.Common.Tools
{
    /// <summary>
    /// Raises HeartbeatStopped once when no Beat has come within the timeout since Start, Restart
    /// or the last Beat.
    /// </summary>
    public class HeartbeatMonitor
    {
        private readonly TimeSpan _timeout;
        private readonly string _name;
        private readonly Timer _timer;

        public event EventHandler HeartbeatStopped;

        public HeartbeatMonitor(TimeSpan timeout, string name)
        {
            _timeout = timeout;
            _name = name;
            _timer = new Timer(OnTimeout);
        }

        public void Start()
        {
            Beat();
        }

        public void Restart()
        {
            Beat();
        }

        public void Beat()
        {
            _timer.Change(_timeout, Timeout.InfiniteTimeSpan);
        }

        private void OnTimeout(object state)
        {
            Log.Debug("No {name} heartbeat within {timeout}", _name, _timeout);
            HeartbeatStopped?.Invoke(this, EventArgs.Empty);
        }
    }
}
