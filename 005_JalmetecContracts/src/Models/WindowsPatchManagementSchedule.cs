namespace Jalmetec.Contracts.Models
{
    /// <summary>
    /// A wrapper for the patch management schedule
    /// </summary>
    public class WindowsPatchManagementSchedule : IWindowsPatchManagementSchedule, IWindowsPatchManagmentSchedule
    {
        /// <summary>
        /// Gets or sets the day of the week (index 1 starting with Monday)
        /// </summary>
        public int Day { get; set; }
        /// <summary>
        /// Gets or sets the hour that the patch management should begin the process
        /// </summary>
        public int Hour { get; set; }
        /// <summary>
        /// Gets or sets the hour that the patch managment process is allowed to run (0 at time of the trigger time)
        /// </summary>
        public int ActiveStart { get; set; }
        /// <summary>
        /// Gets or sets the hour that the patch management process is allowed until
        /// </summary>
        public int ActiveEnd { get; set; }
    }
}
