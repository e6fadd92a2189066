using System;
using System.Runtime.Serialization;

namespace Jalmetec.Contracts.Models.SystemInfo
{
    /// <summary>
    /// The name clashes with System.OperatingSystem, so files that import both namespaces must
    /// qualify it.
    /// </summary>
    [DataContract]
    public class OperatingSystem
    {
        public OperatingSystem(string name, string build, DateTime? lastBoot, string bitness, string featureVersion, bool rebootPending)
        {
            Name = name;
            Build = build;
            LastBoot = lastBoot;
            Bitness = bitness;
            FeatureVersion = featureVersion;
            RebootPending = rebootPending;
        }

        [DataMember(Name = "name")]
        public string Name { get; private set; }

        [DataMember(Name = "build")]
        public string Build { get; private set; }

        /// <summary>
        /// Null when the boot time is not known.
        /// </summary>
        [DataMember(Name = "last_boot")]
        public DateTime? LastBoot { get; private set; }

        /// <summary>
        /// "64-bit" or "32-bit".
        /// </summary>
        [DataMember(Name = "bitness")]
        public string Bitness { get; private set; }

        [DataMember(Name = "feature_version")]
        public string FeatureVersion { get; private set; }

        /// <summary>
        /// Set at construction, separately from SystemInformation.RebootRequired.
        /// </summary>
        [DataMember(Name = "reboot_pending")]
        public bool RebootPending { get; private set; }
    }
}
