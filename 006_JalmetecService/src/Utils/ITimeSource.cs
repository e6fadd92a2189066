/*
 * Abstracts reading the current DateTime behind a Now property.
 */
using System;

namespace Jalmetec.Service.Utils
{
    public interface ITimeSource
    {
        DateTime Now { get; }
    }
}
