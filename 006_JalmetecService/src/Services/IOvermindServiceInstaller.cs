using System.Threading.Tasks;
using CSharpFunctionalExtensions;

namespace Jalmetec.Service.Services
{
    /// <summary>
    /// Installs the Overmind helper service; the input is not used, so callers may omit it.
    /// </summary>
    public interface IOvermindServiceInstaller
    {
        Task<Result> Install(object input = null);
        Task<Result> Uninstall(object input = null);
    }
}
