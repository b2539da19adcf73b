/*
 * Chooses the concrete state manager from the device's hardware configuration, mapping each real
 * hardware type and its simulator variant to the same class.
 */
using System;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.StateManagers
{
    public static class DeviceStateManagerFactory
    {
        /// <summary>
        /// Tool crib managers receive only the mediator; every other type also receives the device
        /// parameters. Sim variants construct the same classes as their real counterparts, so any
        /// difference comes from the parameters passed in.
        /// </summary>
        public static IStateManager GetHardwareLayer(IMediator mediator, WcfDeviceParameters deviceParameters)
        {
            switch (deviceParameters.HardwareConfig)
            {
                case DeviceHardwareTypes.ToolCrib:
                    return new ToolCribStateManager(mediator);
                case DeviceHardwareTypes.ToolChest:
                    return new ToolboxStateManager(mediator, deviceParameters);
                case DeviceHardwareTypes.ToolLocker:
                    return new LockerStateManager(mediator, deviceParameters);
                case DeviceHardwareTypes.ToolChestSim:
                    return new ToolboxStateManager(mediator, deviceParameters);
                case DeviceHardwareTypes.ToolLockerSim:
                    return new LockerStateManager(mediator, deviceParameters);
                case DeviceHardwareTypes.ToolReturnSlot:
                    return new ToolReturnStateManager(mediator, deviceParameters);
                case DeviceHardwareTypes.ToolReturnSlotSim:
                    return new ToolReturnStateManager(mediator, deviceParameters);
                case DeviceHardwareTypes.WallScanner:
                    return new PortalStateManager(mediator, deviceParameters);
                case DeviceHardwareTypes.WallScannerSim:
                    return new PortalStateManager(mediator, deviceParameters);
                default:
                    // Any hardware type not listed above, including a newly added enum value,
                    // throws here.
                    throw new NotImplementedException(); //Programmer error if reached
            }
        }
    }
}
