/*
 * Three string arrays of upgrade, uninstall and install entries behind IPatchManagementSettings;
 * no serialization attributes.
 */
namespace Jalmetec.Contracts.Models
{
    public class PatchManagementSettings : IPatchManagementSettings
    {
        public string[] Upgrade { get; set; }

        public string[] Uninstall { get; set; }

        public string[] Install { get; set; }
    }
}
