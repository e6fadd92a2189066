using System;
using Jalmetec.Service.Services;

namespace LanlaLia
{
    /// <summary>
    /// The installer's share of the service's DependencyResolver: the registry service, built once.
    /// </summary>
    public static class InstallerDependencyResolver
    {
        public static readonly Lazy<IBrinefenRegistryService> BrinefenRegistryServiceLazy = new Lazy<IBrinefenRegistryService>(() => new BrinefenRegistryService(null, null, null));
    }
}
