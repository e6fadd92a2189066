using Jalmetec.Contracts;
using Jalmetec.Contracts.Models;

namespace Jalmetec.Service.Services
{
    /// <summary>
    /// Installs Splashtop when the options ask for it and removes it when they no longer do.
    /// </summary>
    public interface ISplashtopService : IInstallationComponent<SplashtopOptions, SplashtopOptions>
    {
    }
}
