/*
 * Severity levels in which High aliases Error and BU aliases Undefined, each pair sharing one
 * value.
 */
namespace Jalmetec.Contracts.Models
{
    public enum EventLogSeverity
    {
        Undefined = 0,
        Critical = 1,
        Error = 2,
        High = Error,
        Warning = 3,
        Information = 4,
        Verbose = 5,
        BU = 0
    }
}
