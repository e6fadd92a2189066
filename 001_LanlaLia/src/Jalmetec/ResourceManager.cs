/*
 * Reads resources embedded in this assembly's manifest. One method tests whether a named resource
 * is present and non-empty. The other copies a resource's whole content to a file on disk,
 * replacing any file already at that path.
 */
using System;
using System.IO;
using System.Reflection;
using ZenveVia.Common.Tools;

namespace Jalmetec
{
    public class ResourceManager
    {
        /// <summary>
        /// Any exception while opening or measuring the stream counts as absent, so callers get
        /// false instead of an exception.
        /// </summary>
        public static bool IsResourceExists(string resourceName)
        {
            try
            {
                using (Stream stream = typeof(ResourceManager).Assembly.GetManifestResourceStream(resourceName))
                {
                    return stream != null &&  stream.Length > 0;
                }
            }
            catch
            {
                return false;
            }
        }
        public static void ExtractToFile(string resourceName, string filePath)
        {
            using Stream stream = typeof(ResourceManager).Assembly.GetManifestResourceStream(resourceName);
            if (stream == null)
            {
                throw new Exception("Resource " + resourceName + " is not found in " + typeof(ResourceManager).Assembly.FullName + ".");
            }

            var data = new byte[(int)stream.Length];
            stream.Read(data, 0, data.Length);

            FileUtils.DeleteFileIfExist(filePath);
            File.WriteAllBytes(filePath, data);
        }
    }
}
