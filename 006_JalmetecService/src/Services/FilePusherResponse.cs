/*
 * Holds the JSON reply printed by the upload helper: url, size, type and filename.
 */
using System.Runtime.Serialization;

namespace Jalmetec.Service.Services
{
    /// <summary>
    /// The DataMember names map the lowercase JSON keys onto these read-only properties, which are
    /// filled through the constructor.
    /// </summary>
    [DataContract]
    public class FilePusherResponse
    {
        public FilePusherResponse(string url, long size, string type, string filename)
        {
            Url = url;
            Size = size;
            Type = type;
            Filename = filename;
        }

        [DataMember(Name = "url")]
        public string Url { get; }
        [DataMember(Name = "size")]
        public long Size { get; }
        [DataMember(Name = "type")]
        public string Type { get; }
        [DataMember(Name = "filename")]
        public string Filename { get; }
    }
}
