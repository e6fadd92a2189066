using System.Runtime.Serialization;

namespace Jalmetec.Contracts.Models.SystemInfo
{
    [DataContract]
    public class Cpu
    {
        /// <summary>
        /// Both values are fixed at construction, and there is no parameterless constructor.
        /// </summary>
        public Cpu(string name, string manufacturer)
        {
            Name = name;
            Manufacturer = manufacturer;
        }

        [DataMember(Name = "name")]
        public string Name { get; private set; }

        [DataMember(Name = "manufacturer")]
        public string Manufacturer { get; private set; }
    }
}
