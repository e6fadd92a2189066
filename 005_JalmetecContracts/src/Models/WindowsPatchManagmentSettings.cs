namespace Jalmetec.Contracts.Models
{
    /// <summary>
    /// The Windows patch management settings
    /// </summary>
    public class WindowsPatchManagmentSettings : IWindowsPatchManagmentSettings
    {
        /// <summary>
        /// Gets the on/off state of IN-RMM patch management
        /// </summary>
        public string Activate { get; set; }
		/// <summary>
		/// Gets the schedule for the patch management
		/// </summary>
		public WindowsPatchManagementSchedule Schedule { get; set; }
        /// <summary>
        /// Gets the schedule for the patch management
        /// </summary>
        IWindowsPatchManagmentSchedule IWindowsPatchManagmentSettings.Schedule => Schedule;
    }
}
