/*
 * The EnumMember values set the wire names. For example, RequirePhoneAndEmail is serialized as
 * "require_email_and_phone", with email named first although the member names phone first.
 */
using System.Runtime.Serialization;

namespace Jalmetec.Contracts.Models
{
    [DataContract]
    public enum RequestFormFieldRequirements
    {
        [EnumMember(Value = "require_email")]
        RequireEmail,
        [EnumMember(Value = "require_phone")]
        RequirePhone,
        [EnumMember(Value = "require_email_and_phone")]
        RequirePhoneAndEmail,
        [EnumMember(Value = "require_email_or_phone")]
        RequirePhoneOrEmail,
    }
}
