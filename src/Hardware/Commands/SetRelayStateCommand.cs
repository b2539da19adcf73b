using System;
using ToolControlHardware.Communication.Commands;

namespace ToolControlDevice.Hardware.Commands
{
    /// <summary>
    /// Opens or closes the power relay on the battery control board. The locker opens it (power
    /// off) while it scans, so the door lock cannot be energized during the read, and closes it
    /// again afterwards.
    /// </summary>
    public class SetRelayStateCommand : AbstractCommandProvider
    {
        public SetRelayStateCommand(bool closeRelay, Action<CommandResults> callback) :
            base(HardwareCommands.SET_RELAY_STATE, callback, isRetriable: true)
        {
            // Payload 0x01 closes the relay (power on), 0x00 opens it.
            mPayload = new byte[] { (byte)(closeRelay ? 0x01 : 0x00) };
        }
    }
}
