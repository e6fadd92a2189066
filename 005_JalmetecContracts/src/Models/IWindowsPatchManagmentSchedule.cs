namespace Jalmetec.Contracts.Models
{
    /// <summary>
    /// A wrapper for the patch management schedule
    /// </summary>
    public interface IWindowsPatchManagmentSchedule
    {
        /// <summary>
        /// Gets or sets the day of the week (index 1 starting with Monday)
        /// </summary>
        int Day { get; set; }
        /// <summary>
        /// Gets or sets the hour that the patch management should begin the process
        /// </summary>
        int Hour { get; set; }
        /// <summary>
        /// Gets or sets the hour that the patch managment process is allowed to run (0 at time of the trigger time)
        /// </summary>
        int ActiveStart { get; set; }
        /// <summary>
        /// Gets or sets the hour that the patch management process is allowed until
        /// </summary>
        int ActiveEnd { get; set; }
    }
}
