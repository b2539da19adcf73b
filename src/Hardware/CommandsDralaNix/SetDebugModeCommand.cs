/*
 * Sends DBG ON or DBG OFF, and the base class judges the reply. The initializer sends it with true
 * as its first step after connecting.
 */
using System;
using ToolControlDevice.Hardware.Commands;

namespace ToolControlDevice.Hardware.CommandsDralaNix
{
    public class SetDebugModeCommand : AbstractDralaNixCommandProvider
    {
        public bool IsDebugMode { get; }
        public SetDebugModeCommand(bool isDebugMode, Action<CommandResults> callback)
            : base(callback, true, true, 2000)
        {
            IsDebugMode = isDebugMode;
            Payload = "DBG " + (isDebugMode ? "ON" : "OFF");
        }
    }
}
