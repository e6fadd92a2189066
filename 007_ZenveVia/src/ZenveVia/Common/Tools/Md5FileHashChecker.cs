/*
 * Checks whether a file on disk, or a byte array, has a given MD5 hash. Both the computed and the
 * expected hash are lowercased before they are compared. Any exception is logged as an error and
 * reported as a mismatch (false).
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace ZenveVia.Common.Tools
{
    internal static class Md5FileHashChecker
    {
        public static bool Check(string path, string md5Hash)
        {
            try
            {
                // Because of the lowercasing, an expected hash in uppercase hex still matches; a
                // null hash throws and returns false.
                return GetMd5Str(path) == md5Hash.ToLowerInvariant();
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error while comparing hash");
                return false;
            }
        }

        public static bool Check(byte[] fileBytes, string md5Hash)
        {
            try
            {
                return GetMd5Str(fileBytes) == md5Hash.ToLowerInvariant();
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error while comparing hash");
                return false;
            }
        }

        private static string GetMd5Str(string path)
        {
            using (FileStream fs = File.OpenRead(path))
            using (HashAlgorithm md5 = MD5.Create())
            {
                // BitConverter gives "D4-1D-…". Removing the dashes and lowercasing leaves 32 hex
                // characters.
                return BitConverter.ToString(md5.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
            }
        }

        private static string GetMd5Str(byte[] fileBytes)
        {
            using (HashAlgorithm md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(fileBytes)).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
