/*
 * Collects UpdatesInformation, with rich logging off unless the caller asks for it.
 */
using Jalmetec.Service.Services.Api.WebModels.WindowsPatchModels;

namespace Jalmetec.Service.Services.WindowsUpdates
{
    public interface IWindowsUpdatesData
    {
        UpdatesInformation GetUpdatesInformation(bool richLogging = false);
    }
}
