/*
 * Creates disposable timers for a callback, with or without a typed state argument, from a due
 * time and period.
 */
using System;

namespace Jalmetec.Service.Utils
{
    public interface ITimerFactory
    {
        ITimer CreateTimer(Action callback, TimeSpan dueTime, TimeSpan period);
        ITimer CreateTimer<TState>(Action<TState> callback, TState state, TimeSpan dueTime, TimeSpan period);
    }
}
