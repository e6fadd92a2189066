/*
 * Each category is one bit, so categories combine with OR: SecurityUpdate | CriticalUpdate is 16 |
 * 512 = 528. None is zero, and All sets every one of the 32 bits, including unused ones.
 */
using System;

namespace Jalmetec.Contracts.Models
{
    [Flags]
    public enum WindowsPatchCategory : uint
    {
        None = 0,
        Unknown = 1 << 0,
        DefinitionUpdate = 1 << 1,
        Driver = 1 << 2,
        FeaturePack = 1 << 3,
        SecurityUpdate = 1 << 4,
        ServicePack = 1 << 5,
        Tool = 1 << 6,
        Update = 1 << 7,
        UpdateRollup = 1 << 8,
        CriticalUpdate = 1 << 9,
        Upgrades = 1 << 10,
        Windows10 = 1 << 11,
        Windows10LTSB = 1 << 12,
        WindowsDefender = 1 << 13,
        All = 0xFFFFFFFF,
    }
}
