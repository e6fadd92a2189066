/*
 * Checks an install path for either of two agents. Returning Result<bool> keeps a failed lookup
 * distinct from false.
 */
using CSharpFunctionalExtensions;

namespace Jalmetec.Service.Services
{
    public interface IOurAgentDetectionService
    {
        Result<bool> IsJalmetecInstalled(string installPath);
        Result<bool> IsBrinefenInstalled(string installPath);
    }
}
