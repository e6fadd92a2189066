/*
 * A schedule made of four settable integers, and settings exposing it read-only alongside an
 * Activate string.
 */
namespace Jalmetec.Contracts.Models
{
    public interface IWindowsPatchManagementSchedule
    {
        int Day { get; set; }
        int Hour { get; set; }
        int ActiveStart { get; set; }
        int ActiveEnd { get; set; }
    }

    public interface IWindowsPatchManagementSettings
    {
        string Activate { get; }
        IWindowsPatchManagementSchedule Schedule { get; }
    }
}
