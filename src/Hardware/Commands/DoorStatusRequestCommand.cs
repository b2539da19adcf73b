/*
 * Command that sends DoorStatus with an empty payload and a 2000 ms timeout, passing its result to
 * an optional callback.
 */
using System;
using ToolControlHardware.Communication.Commands;

namespace ToolControlDevice.Hardware.Commands
{
    public class DoorStatusRequestCommand : AbstractCommandProvider
    {
        public DoorStatusRequestCommand(Action<CommandResults> callback = null) : base(HardwareCommands.DoorStatus, callback, timeoutMillisecs: 2000)
        {
            mPayload = new byte[0];
        }
    }
}
