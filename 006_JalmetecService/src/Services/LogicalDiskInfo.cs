/*
 * Immutable snapshot of one logical disk: its letter, total and free size, and whether it is the
 * system disk, all fixed at construction.
 */
namespace Jalmetec.Service.Services
{
    public class LogicalDiskInfo
    {
        public string Letter { get; }
        public ulong Capacity { get; }
        public ulong FreeSpace { get; }
        public bool IsSystem { get; }

        public LogicalDiskInfo(string letter, ulong capacity, ulong freeSpace, bool isSystem)
        {
            Letter = letter;
            Capacity = capacity;
            FreeSpace = freeSpace;
            IsSystem = isSystem;
        }
    }
}
