namespace Jalmetec.Contracts.Models
{
    /// <summary>
    /// The Windows patch managment settings
    /// </summary>
    public interface IWindowsPatchManagmentSettings
    {
        /// <summary>
        /// Gets the on/off state of IN-RMM patch management
        /// </summary>
        string Activate { get; }
        /// <summary>
        /// Gets the schedule for the patch management
        /// </summary>
        IWindowsPatchManagmentSchedule Schedule { get; }
    }
}
