/*
 * Chooses the concrete hardware object for a device from the HardwareConfig value in its
 * parameters. Each device family (toolbox tool, locker, kiosk tool, portal) has a physical and an
 * external variant. External variants pass true as the third constructor argument. Only the
 * external tool variants forward isTestMode, while the physical tool variants pass false for it.
 */
using System;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlDevice.Hardware.Locker;
using ToolControlDevice.Hardware.Portal;
using ToolControlDevice.Hardware.Toolbox;
using ToolControlDevice.Hardware.ToolKiosk;
using ToolControlSystem.Enums;

namespace ToolControlDevice.Hardware
{
    public static class DeviceHardwareFactory
    {
        /// <summary>
        /// isTestMode matters only for the external tool variants, and the locker variants take no
        /// such flag. A config value without a case throws NotImplementedException.
        /// </summary>
        public static IMainHwInterface GetMainHwInterface(IDeviceInfo info,
                                                          ToolControlSystem.Wcf.WcfDeviceParameters
                                                              deviceParameters, bool isTestMode = false)
        {
            switch (deviceParameters.HardwareConfig)
            {
                case DeviceHardwareTypes.ToolboxPhysicalTool:
                    return new ToolboxHardware(info, deviceParameters, false, false);
                case DeviceHardwareTypes.ToolboxLock:
                    return new LockerHardware(info, deviceParameters, false);
                case DeviceHardwareTypes.ToolKioskPhysicalTool:
                    return new ToolReturnHardware(info, deviceParameters, false, false);
                case DeviceHardwareTypes.ToolboxExternalTool:
                    return new ToolboxHardware(info, deviceParameters, true, isTestMode);
                case DeviceHardwareTypes.ToolboxExternalLock:
                    return new LockerHardware(info, deviceParameters, true);
                case DeviceHardwareTypes.ToolKioskExternalTool:
                    return new ToolReturnHardware(info, deviceParameters, true, isTestMode);
                case DeviceHardwareTypes.PortalPhysicalTool:
                    return new PortalHardware(info, deviceParameters, false, false);
                case DeviceHardwareTypes.PortalExternalTool:
                    return new PortalHardware(info, deviceParameters, true, isTestMode);
                default:
                    throw new NotImplementedException();
            }
        }
    }
}
