/*
 * Reconfigures monitoring from an options object. The interface is disposable, so owners should
 * dispose it.
 */
using System;
using Jalmetec.Contracts.Models;

namespace Jalmetec.Service.Services
{
    public interface IPerformanceMonitoringService : IDisposable
    {
        void ChangeMonitoring(BrinefenOptions options);
    }
}
