/*
 * Creates WMI searchers and exposes their results through small wrappers. WmiService builds a
 * ManagementObjectSearcher for a scope, with root\cimv2 as the default. WmiSearcherWrapper runs
 * that searcher when its results are enumerated and wraps each ManagementObject it returns. Both
 * wrappers are IDisposable and dispose the underlying management object they hold.
 */
using System;
using System.Collections.Generic;
using System.Management;
using ZenveVia.Common;

namespace Jalmetec.Service.Services
{
    public class WmiService : IWmiService
    {
        /// <summary>
        /// Shared default scope used by the one-argument CreateSearcher overload.
        /// </summary>
        public static readonly WmiScope Cimv2WmiScope = new WmiScope("root\\cimv2");
        
        public IWmiSearcherWrapper CreateSearcher(string query)
        {
            return CreateSearcher(Cimv2WmiScope, query);
        }

        public IWmiSearcherWrapper CreateSearcher(WmiScope wmiScope, string query)
        {
            var managementObjectSearcher = new ManagementObjectSearcher(wmiScope.Value, query);
            return new WmiSearcherWrapper(managementObjectSearcher);
        }
    }

    public class WmiScope
    {
        public WmiScope(string scope)
        {
            Value = scope;
        }

        public string Value { get; }
    }
    
    public class WmiSearcherWrapper: IWmiSearcherWrapper, IDisposable
    {
        private readonly ManagementObjectSearcher _managementObjectSearcher;

        public WmiSearcherWrapper(ManagementObjectSearcher managementObjectSearcher)
        {
            _managementObjectSearcher = managementObjectSearcher;
        }

        /// <summary>
        /// An iterator: the query runs only when enumeration starts, and it runs again on each new
        /// enumeration. The result collection is disposed when enumeration finishes or is stopped
        /// early. Items that are not ManagementObject instances are skipped.
        /// </summary>
        public IEnumerable<IWmiObjectWrapper> Query()
        {
            using var results = _managementObjectSearcher.Get();
            foreach (var mgmntObj in results)
            {
                if (mgmntObj is ManagementObject managementObject)
                {
                    yield return new WmiObjectWrapper(managementObject);
                }
            }
        }    
        
        public void Dispose()
        {
            _managementObjectSearcher?.Dispose();
        }
    }

    public class WmiObjectWrapper: IWmiObjectWrapper, IDisposable
    {
        private readonly ManagementObject _managementObject;

        public WmiObjectWrapper(ManagementObject managementObject)
        {
            _managementObject = managementObject;
        }

        /// <summary>
        /// Reads the named property from WMI data on each access. An unknown name surfaces whatever
        /// the ManagementObject indexer throws.
        /// </summary>
        public object this[string key] => _managementObject[key];

        public void Dispose()
        {
            _managementObject?.Dispose();
        }
    }
}
