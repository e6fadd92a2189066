/*
 * Read-only contract exposing three string values: Title, Application and Type.
 */
namespace Jalmetec.Contracts.Models
{
    public interface IRemoteApplication
    {
        string Title { get; }
        string Application { get; }
        string Type { get; }
    }
}
