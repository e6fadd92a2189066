/*
 * RequestAccess takes an id, an integer end time and a UTC end moment. SetAccessStatus receives
 * the flag passed to UserRequestService.AllowRemoteAccess.
 */
using System;
using System.Threading.Tasks;

namespace Jalmetec.Service.Services
{
    public interface ILiveAgentAccessService
    {
        Task<LiveAgentAccessService.AccessRequestResult> RequestAccess(int id, int endtime, DateTimeOffset liveAccessEndsUtc);
        void SetAccessStatus(bool status);
        void StartHeartbeat();
    }
}
