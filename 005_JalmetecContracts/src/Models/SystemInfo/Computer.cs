using System.Runtime.Serialization;

namespace Jalmetec.Contracts.Models.SystemInfo
{
    /// <summary>
    /// SerialNumber is settable because it is filled in after construction, from BIOS or board.
    /// </summary>
    [DataContract]
    public class Computer
    {
        /// <summary>
        /// Leaves every field null until a serializer or caller fills it.
        /// </summary>
        public Computer()
        {
        }

        /// <summary>
        /// The serial number given here can still be replaced later through its public setter.
        /// </summary>
        public Computer(string caption, string manufacturer, string model, string formFactor, string domain, string serialNumber)
        {
            Caption = caption;
            Manufacturer = manufacturer;
            Model = model;
            FormFactor = formFactor;
            Domain = domain;
            SerialNumber = serialNumber;
        }

        [DataMember(Name = "caption")]
        public string Caption { get; private set; }

        [DataMember(Name = "manufacturer")]
        public string Manufacturer { get; private set; }

        [DataMember(Name = "model")]
        public string Model { get; private set; }

        /// <summary>
        /// "desktop" or "laptop".
        /// </summary>
        [DataMember(Name = "form_factor")]
        public string FormFactor { get; private set; }

        [DataMember(Name = "domain")]
        public string Domain { get; private set; }

        /// <summary>
        /// This is the only member with a public setter.
        /// </summary>
        [DataMember(Name = "serial_number")]
        public string SerialNumber { get; set; }
    }
}
