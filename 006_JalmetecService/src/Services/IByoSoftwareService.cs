/*
 * Three parameterless asynchronous steps, each named for the tool it installs, or for one also
 * uninstalls, when needed.
 */
using System.Threading.Tasks;

namespace Jalmetec.Service.Services
{
    public interface IByoSoftwareService
    {
        Task InstallTeamViewerIfNeeded();
        Task InstallScreenConnectIfNeeded();
        Task InstallOrUninstallSplashtopIfNeeded();
    }
}
