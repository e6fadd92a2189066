/*
 * Two threshold kinds, Percent and GB. Percent is zero, the default.
 */
namespace Jalmetec.Contracts.Models
{
    public enum ThresholdKind
    {
        Percent,
        GB
    }
}
