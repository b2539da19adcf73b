using ToolControlSystem.Enums;

namespace ToolControlSystem
{
    /// <summary>
    /// What a device's serial number says about it: its kind, whether it is an emulator, its
    /// battery configuration and, for a toolbox, its hardware generation and camera count.
    /// Made by <see cref="SerialNumberValidator.GetDeviceInfoFromSerialNumber"/>, which documents
    /// the serial number format.
    /// </summary>
    public class DeviceInfo
    {
        /// <summary>The hardware generation of a toolbox's camera and controller electronics.</summary>
        public enum HardwareVersionTypes
        {
            // Not a toolbox.
            None = 0,
            Legacy = 1,
            Cornerstone1000 = 2,
            Full_PEC_Full_Controller = 3,
            Half_PEC_Full_Controller = 4,
            // The current generation.
            Current = 5
        }

        /// <summary>The real-hardware member of the device kind's pair (ToolChest, ToolLocker, ToolReturnSlot, WallScanner) or ToolCrib.</summary>
        public DeviceHardwareTypes Type { get; }

        /// <summary>True when the serial number belongs to an emulated (simulator) device.</summary>
        public bool IsEmulator { get; }

        public BatteryControlConfig BatteryConfig { get; }

        /// <summary>The toolbox's camera count (4 or 6); 0 for other devices.</summary>
        public int NumCameras { get; }

        /// <summary>The toolbox's hardware generation; None for other devices.</summary>
        public HardwareVersionTypes HardwareVersion { get; }

        /// <summary>A plain English description of the device, e.g. "Toolbox, 6 cameras, Cornerstone 1000, UPS and batteries".</summary>
        public string DefaultDescription { get; }

        //---------------------------------------------------------------------------------------------
        internal DeviceInfo(DeviceHardwareTypes type, bool isEmulator, BatteryControlConfig batteryConfig, int numCameras, HardwareVersionTypes hardwareVersion)
        {
            Type = type;
            IsEmulator = isEmulator;
            BatteryConfig = batteryConfig;
            NumCameras = numCameras;
            HardwareVersion = hardwareVersion;
            DefaultDescription = Describe();
        }

        //---------------------------------------------------------------------------------------------
        private string Describe()
        {
            string description;
            switch (Type)
            {
                case DeviceHardwareTypes.ToolChest:
                    description = $"Toolbox, {NumCameras} cameras, {DescribeHardwareVersion()}";
                    break;
                case DeviceHardwareTypes.ToolLocker:
                    description = "Locker";
                    break;
                case DeviceHardwareTypes.ToolReturnSlot:
                    description = "Kiosk";
                    break;
                case DeviceHardwareTypes.WallScanner:
                    description = "Portal";
                    break;
                default:
                    description = "Tool crib";
                    break;
            }

            switch (BatteryConfig)
            {
                case BatteryControlConfig.UpsOnly:
                    description += ", UPS";
                    break;
                case BatteryControlConfig.BatteryOnly:
                    description += ", batteries";
                    break;
                case BatteryControlConfig.Hybrid:
                    description += ", UPS and batteries";
                    break;
            }

            return IsEmulator ? description + " (emulator)" : description;
        }

        //---------------------------------------------------------------------------------------------
        private string DescribeHardwareVersion()
        {
            switch (HardwareVersion)
            {
                case HardwareVersionTypes.Legacy: return "legacy";
                case HardwareVersionTypes.Cornerstone1000: return "Cornerstone 1000";
                case HardwareVersionTypes.Full_PEC_Full_Controller: return "full PEC, full controller";
                case HardwareVersionTypes.Half_PEC_Full_Controller: return "half PEC, full controller";
                default: return "current hardware";
            }
        }
    }
}
