/*
 * Describes managed anti-virus configuration as settable properties: feature switches, license
 * data, three installer URLs, a schedule string, an integer list and two ScanOptions values.
 */
using System.Collections.Generic;

namespace Jalmetec.Contracts.Models
{
    public interface IManagedAntiVirusSettings
    {
        bool Scan { get; set; }
        bool DifferentLicense { get; set; }
        bool RealTimeProtection { get; set; }
        bool AntiPhishing { get; set; }
        string ScanSchedule { get; set; }
        string License { get; set; }
        string InstallerURL { get; set; }
        string InstallerURL_32 { get; set; }
        string InstallerURL_64 { get; set; }
        /// <summary>
        /// Enabled is nullable, so null is a third state distinct from false.
        /// </summary>
        bool? Enabled { get; set; }
        bool CustomLicense { get; set; }
        List<int> EamSettings { get; set; }
        ScanOptions ScheduleOptions { get; set; }
        ScanOptions ScanOptions { get; set; }
    }
}
