using System;
using System.IO;
using System.Linq;
using System.Management;

namespace Jalmetec
{
    /// <summary>
    /// Finds the physical disk under a drive letter and the media type Windows reports for it,
    /// both through WMI.
    /// </summary>
    public static class SSDCheck
    {
        /// <summary>
        /// deviceId is the index of the physical disk that holds the drive's first partition, as a
        /// string; false when the drive maps to no partition or disk (e.g. network or CD drives).
        /// </summary>
        public static bool GetPhysicalDrive(DriveInfo drive, out string deviceId)
        {
            deviceId = null;
            var logicalDisk = drive.Name.TrimEnd('\\');
            var partition = Query(null, $"ASSOCIATORS OF {{Win32_LogicalDisk.DeviceID='{logicalDisk}'}} WHERE AssocClass = Win32_LogicalDiskToPartition");
            if (partition == null)
            {
                return false;
            }

            var disk = Query(null, $"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{partition["DeviceID"]}'}} WHERE AssocClass = Win32_DiskDriveToDiskPartition");
            if (disk == null)
            {
                return false;
            }

            deviceId = disk["Index"].ToString();
            return true;
        }

        /// <summary>
        /// The MediaType of the storage subsystem's MSFT_PhysicalDisk (3 HDD, 4 SSD), or
        /// Unspecified when the disk is not listed there.
        /// </summary>
        public static MediaType GetMediaType(string deviceId)
        {
            var disk = Query(@"\\.\root\Microsoft\Windows\Storage", $"SELECT MediaType FROM MSFT_PhysicalDisk WHERE DeviceId = '{deviceId}'");
            return disk == null ? MediaType.Unspecified : (MediaType)Convert.ToUInt16(disk["MediaType"]);
        }

        private static ManagementBaseObject Query(string scope, string query)
        {
            using (var searcher = scope == null
                       ? new ManagementObjectSearcher(query)
                       : new ManagementObjectSearcher(new ManagementScope(scope), new ObjectQuery(query)))
            {
                return searcher.Get().OfType<ManagementBaseObject>().FirstOrDefault();
            }
        }
    }
}
