/*
 * Creates a COM object from a ProgID and releases it on Dispose, so a using block limits the
 * reference to its scope.
 */
using System;
using System.Runtime.InteropServices;

namespace ZenveVia.Common.Tools
{
    class ComRAII<T> : IDisposable
    {
        public ComRAII(string progID)
        {
           Instance = (T) Activator.CreateInstance(Type.GetTypeFromProgID(progID));
        }

        public T Instance { get; }

        public void Dispose()
        {
            Marshal.ReleaseComObject(Instance);
        }
    }
}
