/*
 * Declares one query that returns a named tuple: an enabled flag and the antivirus entries found.
 */
using System.Collections.Generic;
using Jalmetec.Contracts.Models.SystemInfo;

namespace Jalmetec.Service.Services
{
    public interface IAVDetectorService
    {
        (bool enabled, IEnumerable<Antivirus> installedAVs) GetInstalledAVs();
    }
}
