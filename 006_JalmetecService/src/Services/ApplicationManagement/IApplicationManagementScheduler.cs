/*
 * Disposable contract that accepts a replacement ApplicationManagementPolicy through ApplyPolicy.
 */
using System;
using Jalmetec.Contracts.Models;

namespace Jalmetec.Service.Services.ApplicationManagement
{
    public interface IApplicationManagementScheduler : IDisposable
    {
        void ApplyPolicy(ApplicationManagementPolicy newPolicy);
    }
}
