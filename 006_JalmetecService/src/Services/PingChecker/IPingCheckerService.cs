/*
 * Performs ping checks for the PingCheck array the caller passes in.
 */
using Jalmetec.Contracts.Models;

namespace Jalmetec.Service.Services.PingChecker
{
    public interface IPingCheckerService
    {
        void DoChecks(PingCheck[] newPingChecks);
    }
}
