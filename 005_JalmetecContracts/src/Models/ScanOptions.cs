/*
 * Silent, quarantine and numeric scan-type values behind IScanOptions; ManagedAntiVirusSettings
 * uses it twice, and ScanType stays a raw int.
 */
using System.Runtime.Serialization;

namespace Jalmetec.Contracts.Models
{
    [DataContract]
    public class ScanOptions : IScanOptions
    {
        [DataMember(Name = "silent")]
        public bool Silent { get; set; }

        [DataMember(Name = "scan_type")]
        public int ScanType { get; set; }

        [DataMember(Name = "quarantine")]
        public bool Quarantine { get; set; }
    }
}
