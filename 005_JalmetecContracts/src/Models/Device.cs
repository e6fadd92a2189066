/*
 * Device record exchanged under snake_case keys, carrying customer contact data, identifiers,
 * pending messages, a reboot flag and the nested Brinefen and Jalmetec option sets.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Jalmetec.Contracts.Models
{
    [DataContract]
    public class Device
    {
        [DataMember(Name = "active")]
        public bool Active { get; set; }

        [DataMember(Name = "requestable_alerts")]
        public List<string> RequestableAlerts { get; set; }

        [DataMember(Name = "customer_name")]
        public string CustomerName { get; set; }

        [DataMember(Name = "customer_email")]
        public string CustomerEmail { get; set; }

        /// <summary>
        /// Kept as the raw string from the payload; nothing here parses it into a date.
        /// </summary>
        [DataMember(Name = "install_date")]
        public string InstallDate { get; set; }

        [DataMember(Name = "customer_phone_number")]
        public string CustomerPhoneNumber { get; set; }

        [DataMember(Name = "language")]
        public string Language { get; set; }

        /// <summary>
        /// Uuid and ComputerUuid are separate keys and no code here links them.
        /// </summary>
        [DataMember(Name = "uuid")]
        public string Uuid { get; set; }

        [DataMember(Name = "computer_uuid")]
        public string ComputerUuid { get; set; }

        [DataMember(Name = "time_trigger_interval")]
        public int TimeTriggerInterval { get; set; }

        [DataMember(Name = "messages")]
        public List<string> Messages { get; set; }

        [DataMember(Name = "reboot")]
        public bool Reboot { get; set; }

        /// <summary>
        /// Both option properties start as empty objects, so code reading a freshly constructed
        /// Device can use them without a null check.
        /// </summary>
        [DataMember(Name = "brinefen_options")]
        public BrinefenOptions BrinefenOptionStorage { get; set; } = new BrinefenOptions();

        [DataMember(Name = "jalmetec_options")]
        public JalmetecOptions JalmetecOptionsStorage { get; set; } = new JalmetecOptions();
    }
}
