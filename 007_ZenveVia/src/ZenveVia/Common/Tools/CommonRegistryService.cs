/*
 * Reads a string registry value from a given hive and view. Unless missing data is allowed, it
 * fails when the key, the value or the string type is missing. GetString hands the read to
 * ResultExt.Try together with !allowMissing and a tag.
 */
using CSharpFunctionalExtensions;
using Microsoft.Win32;

namespace ZenveVia.Common.Tools
{
    public class CommonRegistryService : ICommonRegistryService
    {
        public Result<string> GetString(RegistryHive registryHive, RegistryView registryView, string keyPath, string valueName, bool allowMissing = false)
        {
            return ResultExt.Try(() => GetStringImpl(registryHive, registryView, keyPath, valueName, allowMissing), !allowMissing, "CommonRegistryService_GetString");
        }

        private static Result<string> GetStringImpl(RegistryHive registryHive, RegistryView registryView, string keyPath, string valueName, bool allowMissing)
        {
            var localMachine = RegistryKey.OpenBaseKey(registryHive, registryView);
            // Both the base key and the subkey are disposed when the block exits, including on the
            // early returns.
            using (localMachine)
            using (var key = localMachine.OpenSubKey(keyPath))
            {
                // When allowMissing is set, each check is skipped and every gap ends as a null
                // string passed to ToResult.
                if (key == null && !allowMissing)
                {
                    return Result.Fail<string>($"{registryHive}({registryView}):{keyPath} is missing");
                }

                var value = key?.GetValue(valueName);
                if (value == null && !allowMissing)
                {
                    return Result.Fail<string>($"{registryHive}({registryView}):{keyPath}:{valueName} is missing");
                }

                // Non-string kinds are read as other types, such as int for a DWORD, so as yields
                // null and the value counts as not a string.
                var stringValue = value as string;
                if (stringValue == null && !allowMissing)
                {
                    return Result.Fail<string>($"{registryHive}({registryView}):{keyPath}:{valueName} is not a string");
                }

                return stringValue.ToResult();
            }
        }
    }
}
