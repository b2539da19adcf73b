/*
 * Sends TCP RST and leaves reply handling and the result to the base class.
 */
using System;

namespace ToolControlDevice.Hardware.CommandsDralaNix
{
    public class ResetTcpToDefaultCommand : AbstractDralaNixCommandProvider
    {
        public ResetTcpToDefaultCommand(Action<Commands.CommandResults> callback)
            : base(callback, true, true, 2000)
        {
            Payload = "TCP RST";
        }
    }
}
