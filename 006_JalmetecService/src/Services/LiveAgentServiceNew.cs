/*
 * Declares an empty class with no members in this namespace.
 */
namespace Jalmetec.Service.Services
{
    public class LiveAgentServiceNew
    {
    }
}
