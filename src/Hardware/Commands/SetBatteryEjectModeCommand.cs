using System;
using ToolControlHardware.Communication.Commands;

namespace ToolControlDevice.Hardware.Commands
{
    /// <summary>
    /// Switches the battery system into eject mode (chargers off, batteries released so they can
    /// be pulled) or back to normal. Payload: <c>[1 = eject / 0 = normal]</c>.
    /// </summary>
    public class SetBatteryEjectModeCommand : AbstractCommandProvider
    {
        public SetBatteryEjectModeCommand(bool isEjectMode, Action<CommandResults> callback)
            : base(HardwareCommands.SET_BATTERY_EJECT_MODE, callback)
        {
            mPayload = new[] { (byte)(isEjectMode ? 1 : 0) };
        }
    }
}
