/*
 * Combines two Device records field by field into a new Device; StorageService.Update uses it to
 * fold the device from the server into the cached device. Strings go through a helper that keeps
 * the first non-empty value, and reference fields through null-coalescing. Which argument comes
 * first decides which side wins.
 */
using Jalmetec.Contracts.Models;

namespace Jalmetec.Service.Services
{
    public static class MergeTool
    {
        /// <summary>
        /// Returns oldDevice itself, not a copy, when with is null. Otherwise oldDevice must be
        /// non-null, since its fields are read directly.
        /// </summary>
        public static Device MergeWith(this Device oldDevice, Device with)
        {
            if (with == null)
            {
                return oldDevice;
            }

            // Uuid and InstallDate keep the old value when it is non-empty (old Uuid "a", new "b"
            // gives "a"). The customer fields and Language prefer the new value. Active,
            // TimeTriggerInterval, Reboot and both option storages are taken from with as they
            // are, even when null.
            var merged = new Device
            {
                Active = with.Active,
                Uuid = oldDevice.Uuid.Merge(with.Uuid),
                CustomerEmail = with.CustomerEmail.Merge(oldDevice.CustomerEmail),
                CustomerName = with.CustomerName.Merge(oldDevice.CustomerName),
                CustomerPhoneNumber = with.CustomerPhoneNumber.Merge(oldDevice.CustomerPhoneNumber),
                RequestableAlerts = with.RequestableAlerts ?? oldDevice.RequestableAlerts,
                InstallDate = oldDevice.InstallDate.Merge(with.InstallDate),
                Language = with.Language.Merge(oldDevice.Language),
                TimeTriggerInterval = with.TimeTriggerInterval,
                Messages = with.Messages ?? oldDevice.Messages,
                Reboot = with.Reboot,
                BrinefenOptionStorage = with.BrinefenOptionStorage,
                JalmetecOptionsStorage = with.JalmetecOptionsStorage,
                ComputerUuid = oldDevice.ComputerUuid
            };
            // An empty ComputerUuid from the server keeps the local value.
            if (!string.IsNullOrEmpty(with.ComputerUuid))
            {
                merged.ComputerUuid = with.ComputerUuid;
            }
            return merged;
        }

        /// <summary>
        /// Returns self unless it is null or empty, then with. For example, "" and "x" give "x",
        /// and null and null give null.
        /// </summary>
        private static string Merge(this string self, string with)
        {
            if (!string.IsNullOrEmpty(self))
            {
                return self;
            }

            return with;
        }
    }
}
