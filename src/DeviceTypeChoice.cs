using System;
using System.Collections.Specialized;
using System.Linq;
using ToolControlSystem.Enums;

namespace ToolControlDevice
{
    /// <summary>
    /// The device type the program starts as (the expected DeviceHardwareTypes of the main window):
    /// from the command line, <c>--device NAME</c>, <c>--device=NAME</c>, <c>/device:NAME</c> or the
    /// name alone, else from the app setting <c>DeviceHardwareType</c> of ToolControlDevice.exe.config.
    /// NAME is a member of DeviceHardwareTypes, in any case: ToolChest, ToolLocker, ToolReturnSlot,
    /// WallScanner, ToolCrib for the real devices, ToolChestSim, ToolLockerSim, ToolReturnSlotSim,
    /// WallScannerSim for their simulators (or the other names of the same values, such as
    /// ToolboxExternalTool). A device with a serial number runs as the type its serial number gives;
    /// this choice decides its GUI and, before the first setup, its hardware.
    /// </summary>
    public static class DeviceTypeChoice
    {
        /// <summary>The app setting that names the device type.</summary>
        public const string APP_SETTING = "DeviceHardwareType";

        private const string OPTION = "device";

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The device type given on the command line, else in the app settings; null when neither
        /// names one. A name that is no device type throws ArgumentException.
        /// </summary>
        public static DeviceHardwareTypes? Get(string[] args, NameValueCollection appSettings)
        {
            string name = FromCommandLine(args ?? new string[0]);
            if (string.IsNullOrWhiteSpace(name))
            {
                name = appSettings?[APP_SETTING];
            }
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }
            return Parse(name.Trim());
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The names of the device types, for messages.</summary>
        public static string ValidNames()
        {
            return string.Join(", ", Enum.GetNames(typeof(DeviceHardwareTypes)).Where(x => x != nameof(DeviceHardwareTypes.Unknown)));
        }

        //---------------------------------------------------------------------------------------------
        private static string FromCommandLine(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i].Trim();
                string option = arg.TrimStart('-', '/');
                if (option.Length == arg.Length)
                {
                    // A bare name, when it is the only argument.
                    if (args.Length == 1)
                    {
                        return arg;
                    }
                    continue;
                }

                if (option.Equals(OPTION, StringComparison.OrdinalIgnoreCase))
                {
                    return i + 1 < args.Length ? args[i + 1] : null;
                }

                foreach (char separator in new[] { '=', ':' })
                {
                    string prefix = OPTION + separator;
                    if (option.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        return option.Substring(prefix.Length);
                    }
                }
            }
            return null;
        }

        //---------------------------------------------------------------------------------------------
        private static DeviceHardwareTypes Parse(string name)
        {
            if (!name.All(char.IsLetter)
                || !Enum.TryParse(name, true, out DeviceHardwareTypes type)
                || type == DeviceHardwareTypes.Unknown)
            {
                throw new ArgumentException($"'{name}' is no device type; use one of {ValidNames()}");
            }
            return type;
        }
    }
}
