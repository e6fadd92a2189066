/*
 * Can pause the process until a debugger attaches, controlled by an environment variable. Builder
 * methods set the variable name, the required flag bits and the wait timeout. Hook parses the
 * variable as an int; if it holds every required bit, it polls every 100 ms for a debugger and
 * breaks once one is attached, or stops after the timeout.
 */
using System;
using System.Diagnostics;

namespace ZenveVia.Common.Tools
{
    [DebuggerStepThrough]
    public class DebugHook
    {
        /// <summary>
        /// With all 32 bits required, only the value -1 matches. The int and uint are widened to
        /// long, and -1 is the only int whose low 32 bits are all set.
        /// </summary>
        private uint _flags = uint.MaxValue;
        private string _flagName = "BRINEFEN_DEBUG";
        private TimeSpan _attachTimeout = TimeSpan.FromSeconds(20);

        public DebugHook WithName(string flagName)
        {
            _flagName = flagName ?? throw new ArgumentNullException(nameof(flagName));
            return this;
        }

        public DebugHook WithFlags(uint flags)
        {
            _flags = flags;
            return this;
        }

        public DebugHook WithFlags(DebugHookFlags flags)
        {
            _flags = ((uint)flags);
            return this;
        }

        public DebugHook WithTimeout(TimeSpan attachTimeout)
        {
            _attachTimeout = attachTimeout;
            return this;
        }

        public void Hook()
        {
            try
            {
                // With WithFlags(5), "7" matches and "4" does not; an unset or non-numeric
                // variable fails TryParse and nothing waits.
                if (int.TryParse(Environment.GetEnvironmentVariable(_flagName), out int flags)
                    && (flags & _flags) == _flags)
                {
                    // Any exception is swallowed, so Hook never throws to its caller.
                    WaitDebugger();
                }
            }
            catch
            {
            }
        }

        private void WaitDebugger()
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            do
            {
                if (Debugger.IsAttached)
                {
                    // Breaks once and stops polling; if the timeout passes without a debugger,
                    // execution simply continues.
                    Debugger.Break();
                    break;
                }

                System.Threading.Thread.Sleep(100);
            }
            while (sw.Elapsed < _attachTimeout);
        }
    }
}
