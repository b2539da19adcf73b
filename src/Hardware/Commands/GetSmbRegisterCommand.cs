using System;
using ToolControlHardware.Communication.Commands;

namespace ToolControlDevice.Hardware.Commands
{
    /// <summary>
    /// Reads one SMBus register of a battery (e.g. 0x51 safety status, 0x55 charging status).
    /// Payload: <c>[charge circuit, battery A/B, register]</c>; reply data: the register value,
    /// u16 little-endian. The battery control board relays the read over its serial link, so it
    /// gets a longer timeout than the PI lock board.
    /// </summary>
    public class GetSmbRegisterCommand : AbstractDataCommandProvider<int>
    {
        private const int LOCK_BOARD_TIMEOUT_MILLISECONDS = 2000;
        private const int BATTERY_CONTROL_BOARD_TIMEOUT_MILLISECONDS = 4000;

        public GetSmbRegisterCommand(bool isBatteryControlBoard, GetSmbRegister.ChargeCircuit chargeCircuit,
            GetSmbRegister.SmbTargetDevices targetDevice, int register, Action<CommandResults, int, Action<CommandResults>> callback)
            : base(HardwareCommands.GET_SMB_REGISTER, callback,
                   isBatteryControlBoard ? BATTERY_CONTROL_BOARD_TIMEOUT_MILLISECONDS : LOCK_BOARD_TIMEOUT_MILLISECONDS)
        {
            mPayload = new[] { (byte)chargeCircuit, (byte)targetDevice, (byte)register };
        }

        protected override int ParseData(byte[] responsePayload, int offset)
        {
            if (responsePayload.Length < offset + 2)
            {
                throw new ArgumentException("register value missing");
            }

            return responsePayload[offset] | (responsePayload[offset + 1] << 8);
        }
    }
}
