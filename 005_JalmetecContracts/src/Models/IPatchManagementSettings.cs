/*
 * Three read-only string arrays, named Upgrade, Uninstall and Install.
 */
namespace Jalmetec.Contracts.Models
{
    public interface IPatchManagementSettings
    {
        string[] Upgrade { get; }
        string[] Uninstall { get; }
        string[] Install { get; }
    }
}
