/*
 * Chassis kinds numbered 1 to 24 (0x18). Unknown has no explicit value, so it takes 2, the value
 * after Other. No member is 0, so default(ChassisTypes) and any unmatched raw number have no name.
 */
namespace Jalmetec.Service.Services
{
    public enum ChassisTypes
    {
        Other = 0x01,
        Unknown,
        Desktop = 0x03,
        LowProfileDesktop = 0x04,
        PizzaBox = 0x05,
        MiniTower = 0x06,
        Tower = 0x07,
        Portable = 0x08,
        Laptop = 0x09,
        Notebook = 0x0A,
        Handheld = 0x0B,
        DockingStation = 0x0C,
        AllInOne = 0x0D,
        SubNotebook = 0x0E,
        SpaceSaving = 0x0F,
        LunchBox = 0x10,
        MainSystemChassis = 0x11,
        ExpansionChassis = 0x12,
        SubChassis = 0x13,
        BusExpansionChassis = 0x14,
        PeripheralChassis = 0x15,
        StorageChassis = 0x16,
        RackMountChassis = 0x17,
        SealedCasePC = 0x18,
    }
}
