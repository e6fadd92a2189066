namespace Jalmetec.Contracts.Models
{
    /// <summary>
    /// A wrapper around the shop properties
    /// </summary>
    public interface IShop
    {
        /// <summary>
        /// Gets the status of the shop in the cloud
        /// </summary>
        string Active { get; }
        /// <summary>
        /// Gets a value indicating whether the add-ons the shop offers should still be available
        /// </summary>
        bool AddonsSuspended { get; }
        /// <summary>
        /// Gets the color profile associated with the shop
        /// </summary>
        int BrandingColor { get; }
        /// <summary>
        /// Gets the logo associated with the shop (used for the top of the tray)
        /// </summary>
        string BrandingIcon { get; }
        /// <summary>
        /// Gets the square logo associated with the shop
        /// </summary>
        string BrandingLogo { get; }
        /// <summary>
        /// Gets the city address associated with the shop
        /// </summary>
        string CityAddress { get; }
        /// <summary>
        /// Gets the contact email associated with the shop
        /// </summary>
        string ContactEmail { get; }
        /// <summary>
        /// Gets the shops business name
        /// </summary>
        string Name { get; }
        /// <summary>
        /// Gets the operating hours for the shop
        /// </summary>
        string OperatingHours { get; }
        /// <summary>
        /// Gets the contact phone number assoicated with the shop
        /// </summary>
        string PhoneNumber { get; }
        /// <summary>
        /// Gets the state portion of the shop address
        /// </summary>
        string StateAddress { get; }
        /// <summary>
        /// Gets the street portion of the shop address
        /// </summary>
        string StreetAddress { get; }
        /// <summary>
        /// Gets the uninstall code for the agent
        /// </summary>
        string UninstallCode { get; }
        /// <summary>
        /// Gets the zip code portion of the shop address
        /// </summary>
        string ZipAddress { get; }
        /// <summary>
        /// Gets a formated full address for the shop
        /// </summary>
        string FullAddress { get; }
        /// <summary>
        /// Gets or sets a value indicating whether the remote access functionality of this agent should be enabled
        /// </summary>
        bool PelravexLiveEnabled { get; set; }
    }
}
