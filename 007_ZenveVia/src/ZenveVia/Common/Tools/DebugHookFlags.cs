using System;

namespace ZenveVia.Common.Tools
{
    /// <summary>
    /// Bits of the debug environment variable; DebugHook casts the value to its uint mask.
    /// </summary>
    [Flags]
    public enum DebugHookFlags : uint
    {
    }
}
