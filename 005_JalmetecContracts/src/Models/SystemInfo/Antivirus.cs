using System.Runtime.Serialization;

namespace Jalmetec.Contracts.Models.SystemInfo
{
    [DataContract]
    public class Antivirus
    {
        /// <summary>
        /// Name is fixed here; the machine and instance ids are set afterwards.
        /// </summary>
        public Antivirus(string name)
        {
            Name = name;
        }

        [DataMember(Name = "name")]
        public string Name { get; private set; }

        [DataMember(Name = "machine_id")]
        public string MachineId { get; set; }

        [DataMember(Name = "instance_id")]
        public string InstanceId { get; set; }
    }
}
