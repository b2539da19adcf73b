/*
 * Command that sends lockBox with a single zero byte and a 2000 ms timeout, reporting to the given
 * callback.
 */
using System;
using ToolControlHardware.Communication.Commands;

namespace ToolControlDevice.Hardware.Commands
{
    public class LockBoxCommand : AbstractCommandProvider
    {
        public LockBoxCommand(Action<CommandResults> callback) : base(HardwareCommands.lockBox, callback, timeoutMillisecs: 2000)
        {
            mPayload = new byte[1];
        }
    }
}
