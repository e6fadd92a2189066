/*
 * Exposes FirewallUtils.AddApplication as a Result: any exception becomes a failure, handed to a
 * ResultExt.LogWarning handler.
 */
using CSharpFunctionalExtensions;

namespace ZenveVia.Common.Tools
{
    public class FirewallService : IFirewallService
    {
        public Result AddApplication(string name, string exePath)
        {
	        return Result.Try(() =>
	        {
		        FirewallUtils.AddApplication(name, exePath);
	        }, ResultExt.LogWarning("FirewallService.AddApplication"));
        }
    }
}
