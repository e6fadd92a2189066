/*
 * Pairs a download URL with a destination file name, serialized as url and destination_file_name,
 * behind IRequiredFile.
 */
using System.Runtime.Serialization;

namespace Jalmetec.Contracts.Models
{
    [DataContract]
    public class RequiredFile : IRequiredFile
    {
        [DataMember(Name = "url")]
        public string URL { get; set; }

        [DataMember(Name = "destination_file_name")]
        public string Destination { get; set; }
    }
}
