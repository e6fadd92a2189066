/*
 * Exposes the static patch manager's update run through an injectable IPatchService.
 */
using Jalmetec.Service.ClientCommunication;

namespace Jalmetec.Service.Services
{
    public interface IPatchService
    {
        void RunUpdates();
    }

    public class PatchService : IPatchService
    {
        public void RunUpdates()
            => PatchManager.run_updates();
    }
}
