/*
 * One asynchronous scan whose outcome is a valueless success-or-failure Result.
 */
using System.Threading.Tasks;
using CSharpFunctionalExtensions;

namespace Jalmetec.Service.Services
{
    public interface IFingService
    {
        Task<Result> Scan();
    }
}
