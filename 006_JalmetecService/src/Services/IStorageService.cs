/*
 * Holds the stored shop, device, settings, remote applications and ping checks that other services
 * read. Settings members are typed as interfaces, so UserRequestService casts them to concrete
 * classes with "as" and gets null on a mismatch.
 */
using Jalmetec.Contracts.Models;

namespace Jalmetec.Service.Services
{
    public interface IStorageService
    {
        Shop Shop { get; }
        Device Device { get; }
        ISettings Settings { get; }
        IManagedAntiVirusSettings ManagedAntiVirusSettings { get; }
        IWindowsPatchManagementSettings WindowsPatchManagementSettings { get; }
        IPatchManagementSettings PatchManagementSettings { get; }
        RemoteApplication[] RemoteApplications { get; }
        PingCheck[] PingChecks { get; }
        void UpdateCustomerContracts(string name, string email, string phoneNumber);
        /// <summary>
        /// Every parameter defaults to null, so a caller can name just the parts it passes, for
        /// example Update(newDevice: device).
        /// </summary>
        void Update(
            Shop newShop = null,
            Device newDevice = null,
            IManagedAntiVirusSettings newManagedAntiVirusSettings = null,
            IPatchManagementSettings newPatchManagementSettings = null,
            IWindowsPatchManagementSettings newWindowsPatchManagementSettings = null,
            PingCheck[] newPingChecks = null, 
            RemoteApplication[] newRemoteApplications = null);
    }
}
