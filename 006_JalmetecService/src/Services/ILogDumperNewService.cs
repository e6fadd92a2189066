/*
 * A single asynchronous DumpLogs that returns a valueless success-or-failure Result.
 */
using CSharpFunctionalExtensions;
using Jalmetec.Service.ClientCommunication;
using System.Threading.Tasks;

namespace Jalmetec.Service.Services
{
    public interface ILogDumperNewService
    {
        Task<Result> DumpLogs();
    }
}
