/*
 * Applies a new scan schedule. The interface extends IDisposable, so whoever holds one should
 * dispose it.
 */
using System;
using Jalmetec.Contracts.Models;

namespace Jalmetec.Service.Services
{
    public interface IEmsisoftScanScheduler : IDisposable
    {
        void ApplySchedule(EmsisoftScanScheduleSettings newSchedule);
    }
}
