/*
 * Installs an antivirus product when needed and detects it, returning the installed flag together
 * with its Antivirus record.
 */
using System.Threading.Tasks;
using CSharpFunctionalExtensions;
using Jalmetec.Contracts.Models.SystemInfo;

namespace Jalmetec.Service.Services
{
    public interface IWebRootService
    {
        Task<Result> InstallIfNeeded();
        Result<(bool installed, Antivirus antivirus)> DetectInstalled();
    }
}
