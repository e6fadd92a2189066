using System.Runtime.Serialization;

namespace Jalmetec.Contracts.Models.SystemInfo
{
    [DataContract]
    public class Motherboard
    {
        /// <summary>
        /// Leaves name, manufacturer and serial number null.
        /// </summary>
        public Motherboard()
        {
        }

        public Motherboard(string name, string manufacturer, string serialNumber)
        {
            Name = name;
            Manufacturer = manufacturer;
            SerialNumber = serialNumber;
        }

        [DataMember(Name = "name")]
        public string Name { get; private set; }

        [DataMember(Name = "manufacturer")]
        public string Manufacturer { get; private set; }

        /// <summary>
        /// Unlike Computer.SerialNumber, this can only be set through the constructor.
        /// </summary>
        [DataMember(Name = "serial_number")]
        public string SerialNumber { get; private set; }
    }
}
