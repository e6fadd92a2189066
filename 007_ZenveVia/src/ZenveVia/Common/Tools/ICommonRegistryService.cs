using CSharpFunctionalExtensions;
using Microsoft.Win32;

namespace ZenveVia.Common.Tools
{
    public interface ICommonRegistryService
    {
        Result<string> GetString(RegistryHive registryHive, RegistryView registryView, string keyPath, string valueName, bool allowMissing = false);
    }
}
