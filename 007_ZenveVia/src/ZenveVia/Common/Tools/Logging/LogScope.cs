using System;
using Serilog.Context;

namespace ZenveVia.Common.Tools.Logging
{
    /// <summary>
    /// Names the operation in progress: until disposed, every log line of this call flow carries
    /// the scope.
    /// </summary>
    public static class LogScope
    {
        public static IDisposable Push(string name)
        {
            return LogContext.PushProperty("Scope", $"[{name}] ");
        }
    }
}
