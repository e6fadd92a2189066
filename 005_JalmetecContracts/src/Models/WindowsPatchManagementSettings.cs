/*
 * The explicit interface property returns the concrete WindowsPatchManagementSchedule as
 * IWindowsPatchManagementSchedule, keeping a settable concrete Schedule.
 */
namespace Jalmetec.Contracts.Models
{
    public class WindowsPatchManagementSettings : IWindowsPatchManagementSettings
    {
        public string Activate { get; set; }
        public WindowsPatchManagementSchedule Schedule { get; set; }
        IWindowsPatchManagementSchedule IWindowsPatchManagementSettings.Schedule => Schedule;
    }
}
