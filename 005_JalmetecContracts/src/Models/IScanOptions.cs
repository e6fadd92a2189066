/*
 * Scan options made up of silent and quarantine flags plus an integer scan type.
 */
namespace Jalmetec.Contracts.Models
{
    public interface IScanOptions
    {
        bool Silent { get; set; }
        int ScanType { get; set; }
        bool Quarantine { get; set; }
    }
}
