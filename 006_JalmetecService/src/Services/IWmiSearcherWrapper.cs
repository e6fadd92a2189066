/*
 * Disposable wrapper that runs a WMI query and yields disposable result objects.
 */
using System;
using System.Collections.Generic;

namespace Jalmetec.Service.Services
{
    public interface IWmiSearcherWrapper : IDisposable
    {
        IEnumerable<IWmiObjectWrapper> Query();
    }
}
