/*
 * Sends TCP DHCP ON or OFF to choose how the board gets its address; the base class judges the
 * reply.
 */
using System;
using ToolControlDevice.Hardware.Commands;

namespace ToolControlDevice.Hardware.CommandsDralaNix
{
    public class SetDhcpModeCommand : AbstractDralaNixCommandProvider
    {
        public SetDhcpModeCommand(bool useDhcp, Action<CommandResults> callback)
            : base(callback, true, true, 2000)
        {
            Payload = "TCP DHCP " + (useDhcp ? "ON" : "OFF");
        }
    }
}
