/*
 * Detection kinds: CPU or memory thresholds, or a running or not-running state.
 */
namespace Jalmetec.Contracts.Models.ResourceMonitoring
{
    public enum DetectionType
    {
        CpuThreshold,
        MemoryThreshold,
        NotRunning,
        Running
    }
}
