/*
 * Exposes an enabled check, a synchronous RunUpdates and an asynchronous ApplyPolicy for
 * application management.
 */
using System.Threading.Tasks;

namespace Jalmetec.Service.Services.ApplicationManagement
{
    public interface IApplicationManagementService
    {
        bool IsApplicationManagementEnabled();
        void RunUpdates();
        Task ApplyPolicy();
    }
}
