/*
 * Sends TCP IP followed by the given address text as it is, with no format check; the base class
 * judges the reply.
 */
using System;
using ToolControlDevice.Hardware.Commands;

namespace ToolControlDevice.Hardware.CommandsDralaNix
{
    public class SetIpAddressCommand : AbstractDralaNixCommandProvider
    {
        public SetIpAddressCommand(string newIpAddress, Action<CommandResults> callback)
            : base(callback, true, true, 2000)
        {
            Payload = "TCP IP " + newIpAddress;
        }
    }
}
