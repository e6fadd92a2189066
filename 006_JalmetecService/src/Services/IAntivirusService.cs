using System.Threading.Tasks;

namespace Jalmetec.Service.Services
{
    /// <summary>
    /// IsInstalledByJalmetec and IsExists are separate flags, so one can be true while the other is
    /// false.
    /// </summary>
    public interface IAntivirusService
    {
        Task Check();
        Task Uninstall();
        bool IsInstalledByJalmetec { get; }
        bool IsExists { get; }
    }
}
