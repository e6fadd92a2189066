/*
 * Groups available and installed Windows updates under the keys available and installed. Both
 * collections start as empty lists, so a fresh object serializes to empty arrays rather than
 * nulls.
 */
using System.Runtime.Serialization;

namespace Jalmetec.Service.Services.Api.WebModels.WindowsPatchModels
{
    [DataContract]
    public class UpdatesInformation
    {
        [DataMember(Name = "available")]
        public System.Collections.Generic.ICollection<AvailableUpdate> Available { get; set; } = new System.Collections.Generic.List<AvailableUpdate>();

        [DataMember(Name = "installed")]
        public System.Collections.Generic.ICollection<InstalledUpdate> Installed { get; set; } = new System.Collections.Generic.List<InstalledUpdate>();
    }
}
