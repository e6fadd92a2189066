namespace Jalmetec.Contracts.Models
{
    /// <summary>
    /// A model to represent the patch management settings
    /// </summary>
    public class PatchManagmentSettings : IPatchManagmentSettings
    {
        /// <summary>
        /// The array of software items to upgrade
        /// </summary>
        public string[] Upgrade { get; set; } = null;
        /// <summary>
        /// The array of software items to uninstall
        /// </summary>
        public string[] Uninstall { get; set; } = null;
        /// <summary>
        /// The array of software items to install
        /// </summary>
        public string[] Install { get; set; } = null;
    }
}
