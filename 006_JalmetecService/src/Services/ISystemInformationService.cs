/*
 * Declares synchronous readers for a machine's hardware and software inventory. They cover general
 * information, the operating system, motherboard, computer system, processors, video cards,
 * memory, disks, fixed logical disks, services, startup and installed applications, antivirus
 * products and pending-reboot state. Items that can have several values come back as arrays.
 */
using Jalmetec.Contracts.Models.SystemInfo;

namespace Jalmetec.Service.Services
{
    public interface ISystemInformationService
    {
        SystemInformation GetGeneralInformation();
        OperatingSystem GetOperatingSystemParameters();
        Motherboard GetMotherboardInfo();
        Computer GetComputerSystemParameters();
        Cpu[] GetProcessorList();
        Video[] GetVideocardList();
        Ram[] GetPhysicalMemory();
        Hdd[] GetHddList();
        LogicalDiskInfo[] GetFixedLogicalDisksList();
        ServiceItem[] GetServiceList();
        StartupApplication[] GetStartupApplications();
        InstalledApplication[] GetInstalledApplications();
        Antivirus[] GetAntiviruses();
        bool IsRebootPending();
    }
}
