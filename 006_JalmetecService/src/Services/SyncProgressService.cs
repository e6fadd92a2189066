using Jalmetec.Service.ClientCommunication;
using Serilog;

namespace Jalmetec.Service.Services
{
    /// <summary>
    /// Relays sync progress to the tray app through the client notifier; until Initialize gives it
    /// one, the status is only logged.
    /// </summary>
    public class SyncProgressService : ISyncProgressService
    {
        private IClientNotifier notifier;

        public static SyncProgressService Current { get; set; } = new SyncProgressService();

        public void Initialize(IClientNotifier clientNotifier)
        {
            notifier = clientNotifier;
        }

        /// <summary>
        /// A title marks the start or end of a sync stage.
        /// </summary>
        public void SetStatus(string status, bool title = false)
        {
            Log.Debug(title ? "Sync: {status}" : "Sync progress: {status}", status);
            notifier?.SetSyncProgressStatus(status);
        }

        public void ClearStatus()
        {
            notifier?.ClearSyncProgressStatus();
        }

        public void ShowInitForm()
        {
            notifier?.FirstSyncShow();
        }
    }
}
