// Member names are those the first-commit callers in src/ use.
// Where callers use several names for one meaning, the names share one value.
namespace ToolControlSystem.Enums
{
    public enum DeviceHardwareTypes
    {
        Unknown = 0,
        ToolChest = 1,
        ToolChestSim = 2,
        ToolLocker = 3,
        ToolLockerSim = 4,
        ToolReturnSlot = 5,
        ToolReturnSlotSim = 6,
        WallScanner = 7,
        WallScannerSim = 8,
        ToolCrib = 9,

        // The names DeviceHardwareFactory uses for the same devices (Physical = real hardware, External = simulator).
        ToolboxPhysicalTool = ToolChest,
        ToolboxExternalTool = ToolChestSim,
        ToolboxLock = ToolLocker,
        ToolboxExternalLock = ToolLockerSim,
        ToolKioskPhysicalTool = ToolReturnSlot,
        ToolKioskExternalTool = ToolReturnSlotSim,
        PortalPhysicalTool = WallScanner,
        PortalExternalTool = WallScannerSim
    }
}
