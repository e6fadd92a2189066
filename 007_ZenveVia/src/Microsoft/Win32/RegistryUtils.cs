/*
 * Extension methods on RegistryKey that clear, compare, copy and delete registry values and
 * subkeys. CheckValue is the shared test behind Contains and ContainsOnly, which match stored
 * values against expected name/value pairs by Equals. CopyValuesTo copies each value with its raw
 * kind. DeleteLastSubKeyTree uses SplitLastSubKey to open the parent of a path and delete the
 * final segment's tree.
 */
using System;
using System.Linq;

// ReSharper disable once CheckNamespace
namespace Microsoft.Win32
{
    public static class RegistryUtils
    {
        public static void DeleteAllValues(this RegistryKey key)
        {
            foreach (var name in key.GetValueNames())
            {
                key.DeleteValue(name);
            }
        }

        public static bool CheckValue(this RegistryKey key, string name, object value)
        {
            var actualValue = key.GetValue(name);
            // A missing value reads as null, so it never matches, even when null is the expected
            // value. Equals on boxed values checks the type too, so a DWORD read back as int 1
            // does not equal a long 1.
            return actualValue != null && actualValue.Equals(value);
        }

        public static bool ContainsOnly(this RegistryKey key, params (string name, object value)[] values)
        {
            // Comparing the count first means that, when the expected names are distinct and each
            // one matches, the key can hold no other value.
            return key.ValueCount == values.Length
                   && values.All(pair => key.CheckValue(pair.name, pair.value));
        }

        public static bool Contains(this RegistryKey key, params (string name, object value)[] values)
        {
            return values.All(pair => key.CheckValue(pair.name, pair.value));
        }

        public static void CopyValuesTo(this RegistryKey key, RegistryKey storedKey)
        {
            foreach (var name in key.GetValueNames())
            {
                try
                {
                    // DoNotExpandEnvironmentNames keeps expandable strings in their unexpanded
                    // form, such as %SystemRoot%, so writing them back with the same kind
                    // preserves them.
                    var value = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    var valueKind = key.GetValueKind(name);
                    storedKey.SetValue(name, value, valueKind);
                }
                catch (Exception e)
                {
                    // A value that fails is logged and skipped, and the remaining values are still
                    // copied.
                    Serilog.Log.Error(e, "Error copying {name} from {key} to {storedKey}", name, key.Name, storedKey.Name);
                }
            }
        }

        public static void DeleteLastSubKeyTree(this RegistryKey root, string subKey)
        {
            // For example, "A\\B\\C" splits into ("A\\B", "C").
            var (parentSubKey, lastSubKey) = SplitLastSubKey(subKey);
            // A path with no inner separator, such as "Software", yields a null parent and nothing
            // is deleted.
            if (string.IsNullOrEmpty(parentSubKey))
            {
                Serilog.Log.Error("Not found the last subkey in {key}", subKey);
                return;
            }

            using (var subKeyInstance = root.OpenSubKey(parentSubKey, true))
            {
                if (subKeyInstance == null)
                {
                    Serilog.Log.Error("Not found the parent subkey {parentSubKey} of {key}", parentSubKey, subKey);
                }
                else
                {
                    subKeyInstance.DeleteSubKeyTree(lastSubKey);
                }
            }
        }

        private static (string parentSubKey, string lastSubKey) SplitLastSubKey(string key)
        {
            // Trailing backslashes are ignored when searching, but the substrings come from the
            // untrimmed key, so "A\\B\\" gives ("A", "B\\"). An index of 0 (only a leading
            // backslash) is treated like no separator.
            var index = key.TrimEnd('\\').LastIndexOf('\\');
            return index == -1 || index == 0 ? (null, key) : (key.Substring(0, index), key.Substring(index + 1, key.Length - index - 1));
        }
        
    }
}
