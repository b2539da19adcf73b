/*
 * Command that sends CameraFlashWrite with an empty payload and an 8000 ms timeout, four times the
 * 2000 ms default, reporting to an optional callback.
 */
using System;
using ToolControlHardware.Communication.Commands;

namespace ToolControlDevice.Hardware.Commands
{
    public class BurnCameraWindowDataCommand : AbstractCommandProvider
    {
        public BurnCameraWindowDataCommand(Action<CommandResults> callback = null ) : base(HardwareCommands.CameraFlashWrite,
                                                                                                callback, timeoutMillisecs: 8000)
        {
            mPayload = new byte[0];
        }
    }
}
