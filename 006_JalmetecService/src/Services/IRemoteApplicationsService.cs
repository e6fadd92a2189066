/*
 * Runs a remote application from a text argument; UserRequestService.RunRemoteApplication forwards
 * to it.
 */
namespace Jalmetec.Service.Services
{
    public interface IRemoteApplicationsService
    {
        void RunApplication(string text);
    }
}
