/*
 * Disposable wrapper that exposes a WMI object's property values by property name.
 */
using System;

namespace Jalmetec.Service.Services
{
    public interface IWmiObjectWrapper : IDisposable
    {
        object this[string key] { get; }
    }
}
