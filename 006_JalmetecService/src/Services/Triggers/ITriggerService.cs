/*
 * Runs trigger checks asynchronously, full or partial as the flag selects.
 */
using System.Threading.Tasks;

namespace Jalmetec.Service.Services.Triggers
{
    public interface ITriggerService
    {
        Task CheckTriggers(bool isFullCheck);
    }
}
