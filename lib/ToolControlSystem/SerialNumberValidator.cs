using ToolControlSystem.Enums;

namespace ToolControlSystem
{
    /// <summary>
    /// Decodes a device serial number. A serial number is 8 characters at fixed positions, of the
    /// shape letter, two digits, two letters, three digits (e.g. "T16HA042"), upper case only:
    /// <list type="number">
    /// <item>Device kind (1 letter): T toolbox (ToolChest), L locker (ToolLocker), K kiosk
    /// (ToolReturnSlot), P portal (WallScanner), Z tool crib (no hardware; a new tool crib is
    /// "Z99AA000").</item>
    /// <item>Model (2 digits). For a toolbox: the first digit is the hardware generation
    /// (0 Legacy, 1 Cornerstone1000, 2 Full_PEC_Full_Controller, 3 Half_PEC_Full_Controller,
    /// 4 Current) and the second the camera count, 4 (36 inch box) or 6 (54 inch box). For other
    /// kinds: any model number (their generation is None and camera count 0).</item>
    /// <item>Battery configuration (1 letter): A none (AC only), U UPS only, B external batteries
    /// only, H hybrid (UPS and batteries).</item>
    /// <item>Build (1 letter): A real hardware, E emulator (runs the kind's simulator).</item>
    /// <item>Unit number (3 digits): 000 to 999.</item>
    /// </list>
    /// Anything else is malformed and throws a ToolControlException (FormatInvalid).
    /// </summary>
    public static class SerialNumberValidator
    {
        private const int SERIAL_NUMBER_LENGTH = 8;
        private const string SERIAL_NUMBER_SHAPE = "letter, two digits, two letters, three digits";

        //---------------------------------------------------------------------------------------------
        /// <summary>Decodes the serial number; throws ToolControlException (FormatInvalid) when it is malformed.</summary>
        public static DeviceInfo GetDeviceInfoFromSerialNumber(string serialNumber)
        {
            if (serialNumber is null || serialNumber.Length != SERIAL_NUMBER_LENGTH)
            {
                throw Malformed(serialNumber, $"expected {SERIAL_NUMBER_LENGTH} characters ({SERIAL_NUMBER_SHAPE})");
            }

            for (int i = 0; i < SERIAL_NUMBER_LENGTH; ++i)
            {
                // Positions 0, 3 and 4 are letters; the others are digits.
                bool letterExpected = i == 0 || i == 3 || i == 4;
                char c = serialNumber[i];
                bool ok = letterExpected ? (c >= 'A' && c <= 'Z') : (c >= '0' && c <= '9');
                if (!ok)
                {
                    throw Malformed(serialNumber, $"character {i + 1} must be {(letterExpected ? "an upper case letter" : "a digit")} ({SERIAL_NUMBER_SHAPE})");
                }
            }

            DeviceHardwareTypes type = DecodeDeviceKind(serialNumber);
            int generationDigit = serialNumber[1] - '0';
            int cameraDigit = serialNumber[2] - '0';
            BatteryControlConfig batteryConfig = DecodeBatteryConfig(serialNumber);
            bool isEmulator = DecodeIsEmulator(serialNumber);

            if (type != DeviceHardwareTypes.ToolChest)
            {
                return new DeviceInfo(type, isEmulator, batteryConfig, 0, DeviceInfo.HardwareVersionTypes.None);
            }

            DeviceInfo.HardwareVersionTypes hardwareVersion;
            switch (generationDigit)
            {
                case 0: hardwareVersion = DeviceInfo.HardwareVersionTypes.Legacy; break;
                case 1: hardwareVersion = DeviceInfo.HardwareVersionTypes.Cornerstone1000; break;
                case 2: hardwareVersion = DeviceInfo.HardwareVersionTypes.Full_PEC_Full_Controller; break;
                case 3: hardwareVersion = DeviceInfo.HardwareVersionTypes.Half_PEC_Full_Controller; break;
                case 4: hardwareVersion = DeviceInfo.HardwareVersionTypes.Current; break;
                default: throw Malformed(serialNumber, "a toolbox's hardware generation (character 2) must be 0 to 4");
            }

            if (cameraDigit != 4 && cameraDigit != 6)
            {
                throw Malformed(serialNumber, "a toolbox's camera count (character 3) must be 4 or 6");
            }

            return new DeviceInfo(type, isEmulator, batteryConfig, cameraDigit, hardwareVersion);
        }

        //---------------------------------------------------------------------------------------------
        private static DeviceHardwareTypes DecodeDeviceKind(string serialNumber)
        {
            switch (serialNumber[0])
            {
                case 'T': return DeviceHardwareTypes.ToolChest;
                case 'L': return DeviceHardwareTypes.ToolLocker;
                case 'K': return DeviceHardwareTypes.ToolReturnSlot;
                case 'P': return DeviceHardwareTypes.WallScanner;
                case 'Z': return DeviceHardwareTypes.ToolCrib;
                default: throw Malformed(serialNumber, "the device kind (character 1) must be T, L, K, P or Z");
            }
        }

        //---------------------------------------------------------------------------------------------
        private static BatteryControlConfig DecodeBatteryConfig(string serialNumber)
        {
            switch (serialNumber[3])
            {
                case 'A': return BatteryControlConfig.None;
                case 'U': return BatteryControlConfig.UpsOnly;
                case 'B': return BatteryControlConfig.BatteryOnly;
                case 'H': return BatteryControlConfig.Hybrid;
                default: throw Malformed(serialNumber, "the battery configuration (character 4) must be A, U, B or H");
            }
        }

        //---------------------------------------------------------------------------------------------
        private static bool DecodeIsEmulator(string serialNumber)
        {
            switch (serialNumber[4])
            {
                case 'A': return false;
                case 'E': return true;
                default: throw Malformed(serialNumber, "the build (character 5) must be A (hardware) or E (emulator)");
            }
        }

        //---------------------------------------------------------------------------------------------
        private static ToolControlException Malformed(string serialNumber, string reason)
        {
            return new ToolControlException(new ConditionInfo(ConditionCodes.FormatInvalid, ConditionLocations.Device,
                $"Serial number '{serialNumber ?? "(null)"}' is malformed: {reason}"));
        }
    }
}
