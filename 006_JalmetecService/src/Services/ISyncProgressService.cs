/*
 * Sets a status, optionally as a title, clears it, or shows the initial form.
 */
namespace Jalmetec.Service.Services
{
    public interface ISyncProgressService
    {
        void SetStatus(string status, bool title = false);
        void ClearStatus();
        void ShowInitForm();
    }
}
