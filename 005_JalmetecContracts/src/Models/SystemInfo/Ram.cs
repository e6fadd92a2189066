using System.Runtime.Serialization;

namespace Jalmetec.Contracts.Models.SystemInfo
{
    /// <summary>
    /// Size is in bytes, null when the capacity could not be read.
    /// </summary>
    [DataContract]
    public class Ram
    {
        public Ram(string manufacturer, long? size)
        {
            Manufacturer = manufacturer;
            Size = size;
        }

        [DataMember(Name = "manufacturer")]
        public string Manufacturer { get; private set; }

        [DataMember(Name = "size")]
        public long? Size { get; private set; }
    }
}
