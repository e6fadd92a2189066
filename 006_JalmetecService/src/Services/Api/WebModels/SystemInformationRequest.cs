/*
 * Bundles a machine's uuid with its system information, installed applications, startup items,
 * services and Windows patch data. It is one DataContract object whose DataMember names are the
 * serialized keys.
 */
using System.Runtime.Serialization;
using Jalmetec.Contracts.Models.SystemInfo;
using WindowsPatchModels = Jalmetec.Service.Services.Api.WebModels.WindowsPatchModels;

namespace Jalmetec.Service.Services.Api.WebModels
{
    [DataContract]
    public class SystemInformationRequest
    {
        [DataMember(Name = "uuid")]
        public string Uuid { get; set; }

        [DataMember(Name = "information")]
        public SystemInformation Information { get; set; }

        [DataMember(Name = "applications")]
        public InstalledApplication[] InstalledApplications { get; set; }

        [DataMember(Name = "startup_items")]
        public StartupApplication[] StartupApplications { get; set; }

        [DataMember(Name = "services")]
        public ServiceItem[] Services { get; set; }

        /// <summary>
        /// Uses the WindowsPatchModels alias for UpdatesInformation, which carries the lists of
        /// available and installed updates.
        /// </summary>
        [DataMember(Name = "patches")]
        public WindowsPatchModels.UpdatesInformation Patches { get; set; }
    }
}
