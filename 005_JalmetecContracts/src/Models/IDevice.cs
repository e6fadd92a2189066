namespace Jalmetec.Contracts.Models
{
    using System.Collections.Generic;
    /// <summary>
    /// A wrapper around the device properties
    /// </summary>
    public interface IDevice
    {
        /// <summary>
        /// Gets a value indicating whether the device is active or not
        /// </summary>
        bool Active { get; }
        /// <summary>
        /// Gets a value indicating whether the device is requesting Alerts
        /// </summary>
        List<string> RequestableAlerts { get; }
        /// <summary>
        /// Gets the name associated with the device (does not necessary have to be a real name)
        /// </summary>
        string CustomerName { get; }
        /// <summary>
        /// Gets the email associated with the device
        /// </summary>
        string CustomerEmail { get; }
        /// <summary>
        /// Gets the date that the device agent was installed
        /// </summary>
        string InstallDate { get; }
        /// <summary>
        /// Gets the phone number associated with the device
        /// </summary>
        string CustomerPhoneNumber { get; }
        /// <summary>
        /// Gets the language that should be displayed to the user
        /// </summary>
        string Language { get; }
        /// <summary>
        /// Gets the UUID of the token that was generated when registering the device with the cloud
        /// </summary>
        string Uuid { get; }
        /// <summary>
        /// Gets the most recent time in unix time of a successful communication with the cloud
        /// </summary>
        int TimeTriggerInterval { get; }
        /// <summary>
        /// Gets the list of messages that need to be sent to the cloud.
        /// These are generally reminders of scheduled events that should have taken place,
        /// but were unable to contact the cloud at the time.
        /// </summary>
        List<string> Messages { get; }
        /// <summary>
        /// Gets a value indicating whether the machine should reboot or not
        /// </summary>
        bool Reboot { get; }
    }
}
