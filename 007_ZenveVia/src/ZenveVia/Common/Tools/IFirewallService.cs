using CSharpFunctionalExtensions;

namespace ZenveVia.Common.Tools
{
    public interface IFirewallService
    {
        Result AddApplication(string name, string exePath);
    }
}
