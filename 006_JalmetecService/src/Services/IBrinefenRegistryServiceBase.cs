using CSharpFunctionalExtensions;

namespace Jalmetec.Service.Services
{
    /// <summary>
    /// The device identity the installer stores and the service reads back.
    /// </summary>
    public interface IBrinefenRegistryServiceBase
    {
        Result<string> GetUuid();
        Result SetUuid(string uuid);
        Result<string> GetComputerUuid();
        Result SetComputerUuid(string computerUuid);
    }
}
