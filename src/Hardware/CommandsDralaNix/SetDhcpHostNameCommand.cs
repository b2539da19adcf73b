/*
 * Sends TCP HOST with the given name. Names longer than 15 characters, or empty or whitespace-only
 * names, are rejected with ArgumentException before anything is sent.
 */
using System;
using ToolControlDevice.Hardware.Commands;

namespace ToolControlDevice.Hardware.CommandsDralaNix
{
    public class SetDhcpHostNameCommand : AbstractDralaNixCommandProvider
    {
        public SetDhcpHostNameCommand(string hostName, Action<CommandResults> callback)
            : base(callback, true, true, 2000)
        {
            if (hostName.Length > 15 || string.IsNullOrWhiteSpace(hostName))
            {
                throw new ArgumentException("Max length 15 characters, cannot be empty", nameof(hostName));
            }

            Payload = "TCP HOST " + hostName;
        }
    }
}
