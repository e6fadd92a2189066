/*
 * Alerts when a disk's free space falls below a configured threshold, given either as a percentage
 * of capacity or as gigabytes. The constructor fixes the threshold list once: the configured
 * thresholds, plus a copy of the default threshold for each fixed disk that no configured entry
 * names. Each Check measures every threshold's drive through WMI and flags it only when three
 * readings in a row are below the limit, so one odd reading cannot raise an alert. All flagged
 * drives go into one clearable alert; no flagged drive, or an error, gives a clearable silent
 * trigger.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using Jalmetec.Contracts.Models;
using Jalmetec.Tools;
using PeltaVio;
using ZenveVia.Common.Tools.Logging;
using Serilog;

namespace Jalmetec.Service.Services.Triggers
{
    public class LowHddSpaceTriggerCheck : ITriggerCheck
    {
        public string Key => LowHddSpaceTriggerName;

        private const string LowHddSpaceTriggerName = "low_hd_space_trigger";

        /// <summary>
        /// Supplies the WMI searchers used both by the constructor, to list fixed disks, and by
        /// every measurement.
        /// </summary>
        private readonly IWmiService _wmiService;

        public LowHddSpaceTriggerCheck(IWmiService wmiService, IStorageService storageService)
        {
            if (wmiService == null)
            {
                throw new ArgumentNullException(nameof(wmiService));
            }

            this._wmiService = wmiService;

            // Missing options storage leaves the list empty, so only the default threshold below
            // can add entries.
            _thresholds = storageService.Device?.BrinefenOptionStorage?.GetLowHddSpaceThresholds() ?? Array.Empty<LowHddSpaceThreshold>();

            // Check if the default threshold should be applied for any/all hard drives
            var defaultThreshold = storageService?.Device?.BrinefenOptionStorage?.LowHddThresholdDefault;
            if (defaultThreshold != null)
            {
                // This runs a WMI query during construction, so building the check already touches
                // WMI whenever a default threshold exists.
                var unspecifiedDrives = this.GetUnspecifiedDrives(_thresholds);
                if (unspecifiedDrives.Any())
                {
                    // Example: with a configured threshold for C only and fixed disks C: and D:,
                    // one entry is added with Drive "D:", copying the default's kind and value.
                    _thresholds = _thresholds.Concat(unspecifiedDrives.Select(x => new LowHddSpaceThreshold
                    {
                        Drive = x,
                        Kind = defaultThreshold.Kind,
                        Value = defaultThreshold.Value
                    })).ToArray();
                }
            }

            // Validate thresholds
            foreach (var th in _thresholds)
            {
                // Validation only logs a bad drive name; the entry stays in the list and is still
                // measured.
                this.IsThresholdValid(th, true);
            }
        }

        public Trigger Check()
        {
            // The scope tags every log line written during the check, including those from the
            // measurement helpers.
            using (LogScope.Push("LowHddSpaceTriggerCheck"))
            {
                return CheckImpl();
            }
        }

        private Trigger CheckImpl()
        {
            try
            {
                SyncProgressService.Current.SetStatus("Checking Hard Drive Space");
                var currentAlert = new StringBuilder("Some disks are low on space\n");
                var hasAlert = false;

                // Each threshold is handled on its own, so two entries for the same drive are
                // measured twice and can add two sections to the alert.
                foreach (var thr in _thresholds)
                {
                    // Do a measurement
                    var (alert, drive, driveSize, freeSpace) = GetReliableMeasurement(thr);

                    if (alert)
                    {
                        // Example: a 500 GB drive with 20 GB free, checked against a 10 percent
                        // threshold, adds a section with capacity 500.00 GB, remaining 20.00 GB
                        // and 4.00 percent.
                        currentAlert.AppendFormat(
                            "\nDrive {0} space below {1:F2} {2} of {3:F2} GB\n\n" +
                            "Capacity: {3:F2} GB\n" +
                            "Remaining: {4:F2} GB ({5:F2}%)\n",
                            drive, thr.Value, GetDisplayUnit(thr.Kind), driveSize / BytesInGB, freeSpace / BytesInGB,
                            freeSpace / driveSize * 100);
                        hasAlert = true;
                    }
                }

                if (hasAlert)
                {
                    SyncProgressService.Current.SetStatus("Alert - Low Hard Drive Space detected");
                    // The window flag comes from a registry value named after the trigger,
                    // defaulting to false.
                    return AlertedTrigger.CreateClearableAlert(LowHddSpaceTriggerName, currentAlert.ToString(),
                        Convert.ToBoolean(RegistryHandler.read_key(LowHddSpaceTriggerName, "false")));
                }
            }
            catch (Exception exception) when (exception is ManagementException)
            {
                Log.Error(exception, "Management Exception during HDD check");
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Jalmetec - HDD Space Trigger Error");
            }

            return SilentTrigger.CreateClearableSilent(LowHddSpaceTriggerName);
        }

        #region Misc

        private static string GetDisplayUnit(ThresholdKind kind)
        {
            switch (kind)
            {
                case ThresholdKind.Percent:
                    return "%";
                case ThresholdKind.GB:
                    return "GB";
                default:
                    return kind.ToString();
            }
        }

        /// <summary>
        /// Accepts a bare letter such as "D", or a path whose second character is the volume
        /// separator, such as "D:" or "C:\Windows". Anything else, including null or empty input,
        /// gives '\0', which fails Char.IsLetter and matches no real drive.
        /// </summary>
        private static char GetDriveLetter(string path)
        {
            if (String.IsNullOrEmpty(path))
            {
                return '\0';
            }

            if ((path.Length > 1) && (path[1] != Path.VolumeSeparatorChar))
            {
                return '\0';
            }

            return path[0];
        }

        private void IsThresholdValid(LowHddSpaceThreshold th, bool log = false)
        {
            using (LogScope.Push("LowHddSpaceTriggerCheck"))
            {
                if (th.Drive != null)
                {
                    // Only a single letter such as "D" passes; "D:" is logged here even though
                    // GetDriveLetter would still read it as D.
                    if (th.Drive.Length != 1 || !Char.IsLetter(th.Drive[0]))
                    {
                        Log.Error("Drive is not of supported form <" + th.Drive + ">, should be single letter.");
                    }
                }
            }
        }

        #endregion

        #region Misc storage

        /// <summary>
        /// 1024 cubed is 1073741824, which still fits in an int before it becomes a decimal.
        /// </summary>
        private static readonly decimal BytesInGB = 1024 * 1024 * 1024;

        private readonly LowHddSpaceThreshold[] _thresholds;

        #endregion

        #region Space checks

        private (bool, string, decimal, decimal) GetReliableMeasurement(LowHddSpaceThreshold th)
        {
            // A threshold without a drive falls back to the drive of the system directory, for
            // example C from C:\Windows\system32.
            var driveLetter = GetDriveLetter(th.Drive ?? Environment.SystemDirectory ?? "C:");
            Log.Information("Checking drive {drive}: free space, threshold is {value} ({kind})", driveLetter, th.Value, th.Kind);

            var (drive, driveSize, freeSpace) = GetDiskSpaceInfo(driveLetter);

            // The loop runs for i = 2, 1 and 0, checking three readings in turn. Any reading at or
            // above the limit ends with no alert, and so does a missing drive or a zero size.
            // After the third check one more reading is taken, and the alert reports those values
            // rather than a checked reading.
            for (var i = 3 - 1; i >= 0; i--)
            {
                if (drive == null)
                {
                    return (false, null, 0, 0);
                }

                if (driveSize < 1)
                {
                    Log.Warning(
                        "Error getting drive space info, got {size} total, {free} free",
                        driveSize, freeSpace);
                    // Some drives may deliberately have first kbyte reserved, to hide the size from lesser OSses, 
                    // so we're being somewhat lenient here.
                    return (false, null, 0, 0);
                }

                switch (th.Kind)
                {
                    case ThresholdKind.Percent:
                        // Example: 60 GB free of 500 GB is 12 percent, so a 10 percent limit
                        // returns no alert, while a 15 percent limit goes on to the next reading.
                        if (freeSpace / driveSize * 100 >= th.Value)
                        {
                            return (false, null, 0, 0);
                        }

                        break;
                    case ThresholdKind.GB:
                        // GB thresholds compare free space only and ignore capacity.
                        if (freeSpace / BytesInGB >= th.Value)
                        {
                            return (false, null, 0, 0);
                        }

                        break;
                    // An unknown threshold kind never alerts.
                    default:
                        return (false, null, 0, 0);
                }

                (drive, driveSize, freeSpace) = GetDiskSpaceInfo(driveLetter);
            }

            // Verified on 3rd iteration
            return (true, drive, driveSize, freeSpace);
        }

        private (string, decimal, decimal) GetDiskSpaceInfo(char letter)
        {
            // Checking the letter first keeps the WQL string to one letter and a colon; a
            // non-letter gives (null, 0, 0), which the caller treats as no drive.
            if (!Char.IsLetter(letter))
            {
                return default((string, decimal, decimal));
            }

            using (var searcher = _wmiService.CreateSearcher(
                $"select * from Win32_LogicalDisk where DeviceID='{letter}:'"))
            {
                // Only the first matching WMI object is used; no match also gives (null, 0, 0).
                return searcher.Query().Select(obj =>
                {
                    // Can't trust obj.ConvertToUint64: 
                    // For some massive TB disks it'll return really really low values, so converting manually
                    var drive = obj["Name"]?.ToString();
                    var size = obj["Size"];
                    // A missing Size or FreeSpace counts as 0, and a size below 1 then ends the
                    // measurement without an alert.
                    var driveSize = size == null ? 0m : SafeConverter.ToDecimal(size.ToString());
                    var free = obj["FreeSpace"];
                    var freeSpace = free == null ? 0m : SafeConverter.ToDecimal(free.ToString());
                    return (drive: drive, driveSize: driveSize, freeSpace: freeSpace);
                }).FirstOrDefault();
            }
        }

        private string[] GetUnspecifiedDrives(LowHddSpaceThreshold[] thresholds)
        {
            using (var searcher = _wmiService.CreateSearcher("select * from Win32_LogicalDisk where DriveType=3"))
            {
                // DriveType 3 limits the list to local fixed disks; a threshold whose Drive is
                // null maps to '\0' and so excludes no disk.
                return searcher.Query().Select(obj => obj["DeviceID"]?.ToString())
                    .Where(driveId => !thresholds.Any(threshold => GetDriveLetter(threshold.Drive) == GetDriveLetter(driveId))).ToArray();
            }
        }

        private Func<(double drive, double size), bool> GetTriggerFunc(LowHddSpaceThreshold threshold)
        {
            switch (threshold.Kind)
            {
                case ThresholdKind.Percent:
                    return null;
                case ThresholdKind.GB:
                    return null;
            }

            return null;
        }

        #endregion

        #region Temp works
        private static bool IsLegalDriveLetter(string driveLetter)
        {
            return (driveLetter.Length == 2) && (driveLetter[1] == ':') && Char.IsLetter(driveLetter[0]);
        }
        #endregion
    }
}
