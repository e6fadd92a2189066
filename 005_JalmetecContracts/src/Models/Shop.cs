/*
 * Shop profile under snake_case keys with branding, contact details and address parts, plus
 * FullAddress, a computed and cached display form of the address.
 */
using System.Runtime.Serialization;

namespace Jalmetec.Contracts.Models
{
    [DataContract]
    public class Shop
    {
        /// <summary>
        /// Backing cache for FullAddress; it is not serialized.
        /// </summary>
        private string fullAddress;

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "rs_subdomain")]
        public string SubDomain { get; set; }

        [DataMember(Name = "addons_suspended")]
        public bool AddonsSuspended { get; set; }

        [DataMember(Name = "street_address")]
        public string StreetAddress { get; set; }

        [DataMember(Name = "zip_address")]
        public string ZipAddress { get; set; }

        [DataMember(Name = "city_address")]
        public string CityAddress { get; set; }

        [DataMember(Name = "state_address")]
        public string StateAddress { get; set; }

        /// <summary>
        /// Active is a string on the wire, not a bool.
        /// </summary>
        [DataMember(Name = "active")]
        public string Active { get; set; }

        [DataMember(Name = "operating_hours")]
        public string OperatingHours { get; set; }

        [DataMember(Name = "phone_number")]
        public string PhoneNumber { get; set; }

        [DataMember(Name = "contact_email")]
        public string ContactEmail { get; set; }

        [DataMember(Name = "branding_logo")]
        public string BrandingLogo { get; set; }

        [DataMember(Name = "branding_icon")]
        public string BrandingIcon { get; set; }

        [DataMember(Name = "branding_color")]
        public int BrandingColor { get; set; }

        [DataMember(Name = "uninstall_code")]
        public string UninstallCode { get; set; }

        [DataMember(Name = "live_enabled")]
        public bool? LiveAgentEnabled { get; set; }

        /// <summary>
        /// Built on first read and cached; once non-empty it is never rebuilt, so later changes to
        /// the address parts do not show.
        /// </summary>
        public string FullAddress
        {
            get
            {
                if (!string.IsNullOrEmpty(fullAddress))
                {
                    return fullAddress;
                }

                // Street and city are always joined by a newline, so even with both null the
                // result is "\n" and gets cached.
                fullAddress = StreetAddress + "\n" + CityAddress;

                if (!string.IsNullOrEmpty(StateAddress))
                {
                    fullAddress = fullAddress + ", " + StateAddress;
                }

                // Example: street S, city C, state ST and an empty zip give "S\nC, ST"; with zip Z
                // the result is "S\nC, ST, Z".
                if (!string.IsNullOrEmpty(ZipAddress))
                {
                    fullAddress = fullAddress + ", " + ZipAddress;
                }

                return fullAddress;
            }
        }
    }
}
