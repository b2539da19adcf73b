namespace ToolControlSystem.Enums
{
    /// <summary>
    /// Maps between a device's hardware type, its simulator twin and the GUI it runs. Each device
    /// kind has a pair of hardware types: the real hardware (ToolChest, ToolLocker, ToolReturnSlot,
    /// WallScanner) and its simulator (the same name with Sim). The tool crib has no hardware and
    /// so no simulator.
    /// </summary>
    public static class DeviceHardwareTypesExtensions
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The hardware type a device of this kind runs as: the simulator twin when it is an
        /// emulator, else the real hardware. Either member of a pair may be given.
        /// </summary>
        public static DeviceHardwareTypes GetDeviceHardwareType(this DeviceHardwareTypes type, bool isEmulator)
        {
            switch (type)
            {
                case DeviceHardwareTypes.ToolChest:
                case DeviceHardwareTypes.ToolChestSim:
                    return isEmulator ? DeviceHardwareTypes.ToolChestSim : DeviceHardwareTypes.ToolChest;
                case DeviceHardwareTypes.ToolLocker:
                case DeviceHardwareTypes.ToolLockerSim:
                    return isEmulator ? DeviceHardwareTypes.ToolLockerSim : DeviceHardwareTypes.ToolLocker;
                case DeviceHardwareTypes.ToolReturnSlot:
                case DeviceHardwareTypes.ToolReturnSlotSim:
                    return isEmulator ? DeviceHardwareTypes.ToolReturnSlotSim : DeviceHardwareTypes.ToolReturnSlot;
                case DeviceHardwareTypes.WallScanner:
                case DeviceHardwareTypes.WallScannerSim:
                    return isEmulator ? DeviceHardwareTypes.WallScannerSim : DeviceHardwareTypes.WallScanner;
                default:
                    // ToolCrib and Unknown have no simulator twin.
                    return type;
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The GUI a hardware type runs: toolboxes and lockers share one, the kiosk (tool return
        /// slot), the portal (wall scanner) and the tool crib have their own; Unknown has none.
        /// </summary>
        public static GuiTypes GetGuiTypeFromDeviceHardwareType(this DeviceHardwareTypes type)
        {
            switch (type)
            {
                case DeviceHardwareTypes.ToolCrib:
                    return GuiTypes.ToolCrib;
                case DeviceHardwareTypes.ToolChest:
                case DeviceHardwareTypes.ToolChestSim:
                case DeviceHardwareTypes.ToolLocker:
                case DeviceHardwareTypes.ToolLockerSim:
                    return GuiTypes.ToolboxLocker;
                case DeviceHardwareTypes.ToolReturnSlot:
                case DeviceHardwareTypes.ToolReturnSlotSim:
                    return GuiTypes.Kiosk;
                case DeviceHardwareTypes.WallScanner:
                case DeviceHardwareTypes.WallScannerSim:
                    return GuiTypes.Portal;
                default:
                    return GuiTypes.None;
            }
        }
    }
}
