using System.Runtime.Serialization;

namespace Jalmetec.Contracts.Models.SystemInfo
{
    /// <summary>
    /// No constructor; every field is set individually and stays null if skipped.
    /// </summary>
    [DataContract]
    public class InstalledApplication
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// "yyyy-MM-dd", or empty when unknown.
        /// </summary>
        [DataMember(Name = "installation_date")]
        public string InstallationDate { get; set; }

        [DataMember(Name = "location")]
        public string Location { get; set; }

        [DataMember(Name = "vendor")]
        public string Vendor { get; set; }

        /// <summary>
        /// Kept as text, so non-numeric versions pass through as given.
        /// </summary>
        [DataMember(Name = "version")]
        public string Version { get; set; }
    }
}
