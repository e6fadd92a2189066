namespace Jalmetec.Contracts.Models
{
    /// <summary>
    /// A model to represent the patch management settings
    /// </summary>
    public interface IPatchManagmentSettings
    {
        /// <summary>
        /// The array of software items to upgrade
        /// </summary>
        string[] Upgrade { get; }
        /// <summary>
        /// The array of software items to uninstall
        /// </summary>
        string[] Uninstall { get; }
        /// <summary>
        /// The array of software items to install
        /// </summary>
        string[] Install { get; }
    }
}
