/*
 * Read-mostly data contract for a contact form: the constructor sets every private-setter field
 * except Id, and deserialization fills values from snake_case keys. DefaultError and CustomFields
 * keep public setters and are not set by the constructor, so they stay null until assigned or
 * deserialized.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Jalmetec.Contracts.JsonConverters;
using Newtonsoft.Json;

namespace Jalmetec.Contracts.Models
{
    [DataContract]
    public class ContactFormPolicy
    {
        /// <summary>
        /// The constructor takes no id, so a policy built in code keeps Id at 0.
        /// </summary>
        [DataMember(Name = "id")]
        public int Id { get; private set; }

        /// <summary>
        /// The wire key is "title" even though the property is Name.
        /// </summary>
        [DataMember(Name = "title")]
        public string Name { get; private set; }

        [DataMember(Name = "logo_url")]
        public string LogoUrl { get; private set; }

        [DataMember(Name = "instructions_title")]
        public string InstructionsTitle { get; private set; }

        [DataMember(Name = "instructions_body")]
        public string InstructionsBody { get; private set; }

        [DataMember(Name = "success_title")]
        public string SuccessTitle { get; private set; }

        [DataMember(Name = "success_body")]
        public string SuccessBody { get; private set; }

        /// <summary>
        /// Filled from the constructor's ticketAssigneeId argument; the wire key is user_id.
        /// </summary>
        [DataMember(Name = "user_id")]
        public int? UserId { get; private set; }

        [DataMember(Name = "ticket_problem_type")]
        public string TicketProblemType { get; private set; }

        [DataMember(Name = "ticket_type_id")]
        public int? TicketTypeId { get; private set; }

        [DataMember(Name = "require_name")]
        public bool? RequireName { get; private set; }

        [DataMember(Name = "default_error")]
        public ErrorMessage DefaultError { get; set; }

        [DataMember(Name = "custom_fields")]
        public Dictionary<string, string> CustomFields { get; set; }

        /// <summary>
        /// Whether or how the other (subject, device, body) are required.
        /// </summary>
        [DataMember(Name = "field_requirements")]
        [JsonConverter(typeof(StringEnumSafeConverter))]
        public RequestFormFieldRequirements? OtherFieldRequirements { get; private set; }

        /// <summary>
        /// Arguments map one-to-one onto the private setters but in a different order from the
        /// property declarations, so positional calls must follow this signature.
        /// </summary>
        public ContactFormPolicy(
            string name, 
            string logoUrl,
            string instructionsTitle,
            string instructionsBody,
            string successTitle,
            string successBody,
            int? ticketAssigneeId,
            string ticketProblemType,
            int? ticketTypeId,
            bool? requireName,
            RequestFormFieldRequirements? otherFieldRequirements)
        {
            LogoUrl = logoUrl;
            Name = name;
            InstructionsTitle = instructionsTitle;
            InstructionsBody = instructionsBody;
            SuccessTitle = successTitle;
            SuccessBody = successBody;
            UserId = ticketAssigneeId;
            TicketProblemType = ticketProblemType;
            TicketTypeId = ticketTypeId;
            RequireName = requireName;
            OtherFieldRequirements = otherFieldRequirements;
        }
    }
}
