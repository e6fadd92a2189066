/*
 * Creates WMI searchers for a query, either in the default scope or in an explicit WmiScope.
 */
namespace Jalmetec.Service.Services
{
    public interface IWmiService
    {
        IWmiSearcherWrapper CreateSearcher(string query);
        IWmiSearcherWrapper CreateSearcher(WmiScope wmiScope, string query);
    }
}
