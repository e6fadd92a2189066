/*
 * Supplies the ITriggerCheck instances to run, depending on whether a full check is requested.
 */
using System.Collections.Generic;

namespace Jalmetec.Service.Services.Triggers
{
    public interface ITriggerChecksProvider
    {
        IEnumerable<ITriggerCheck> GetTriggerChecks(bool isFullCheck);
    }
}
