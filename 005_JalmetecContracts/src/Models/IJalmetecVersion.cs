/*
 * Exposes a version as a read-only string on any implementing type.
 */
namespace Jalmetec.Contracts.Models
{
    public interface IJalmetecVersion
    {
        string Version { get; }
    }
}
