/*
 * Resolves the effective low-disk thresholds: the threshold array if present, else the single
 * double wrapped as one drive-less percent threshold, else an empty array.
 */
using System;
using CSharpFunctionalExtensions;
using Serilog;

namespace Jalmetec.Contracts.Models
{
    public static class BrinefenOptionsExtensions
    {
        public static LowHddSpaceThreshold[] GetLowHddSpaceThresholds(this BrinefenOptions options)
        {
            // A non-null but empty array is returned as is and hides the single value.
            if (options.LowHddSpaceThresholds != null)
                return options.LowHddSpaceThresholds;

            if (options.LowHddSpaceThreshold != null)
                return new LowHddSpaceThreshold[] { new LowHddSpaceThreshold() { Drive = null, Kind = ThresholdKind.Percent, Value = (decimal)options.LowHddSpaceThreshold.Value } };

            return Array.Empty<LowHddSpaceThreshold>();
        }
    }
}
