/*
 * Disposable timer whose due time and period can be changed.
 */
using System;

namespace Jalmetec.Service.Utils
{
    public interface ITimer : IDisposable
    {
        void Change(TimeSpan dueTime, TimeSpan period);
    }
}
