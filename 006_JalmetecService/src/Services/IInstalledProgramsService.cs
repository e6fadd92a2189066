/*
 * Queries installed programs: check one by name, list all names, or look up an uninstaller by key
 * name or display name. Each answer is wrapped in a Result.
 */
using System.Collections.Generic;
using CSharpFunctionalExtensions;

namespace Jalmetec.Service.Services
{
    public interface IInstalledProgramsService
    {
        Result<bool> IsProgramInstalled(string name);
        Result<IEnumerable<string>> GetInstalledPrograms();

        Result<string> GetUninstaller(string keyNameOrDisplayName);
    }
}
