using Jalmetec.Contracts.Models;

namespace Jalmetec.Service.Services.PingChecker
{
    public interface IPingCheсkerService
    {
        /// <summary>
        /// The supplied checks replace the previous set.
        /// </summary>
        void DoChecks(PingCheck[] newPingChecks);
    }
}
