/*
 * Command that sends CameraOptions with two bytes, 1 or 0 for enableZoomID followed by a zero
 * byte, using a 2000 ms timeout and a result callback.
 */
using System;
using ToolControlHardware.Communication.Commands;

namespace ToolControlDevice.Hardware.Commands
{
    public class SetCameraOperationalOptionsCommand : AbstractCommandProvider
    {
        public SetCameraOperationalOptionsCommand(bool enableZoomID,  Action<CommandResults> callback) : base(HardwareCommands.CameraOptions,
                                                                                                callback, timeoutMillisecs: 2000)
        { 
            mPayload = new[] { (byte)(enableZoomID ? 1 : 0), (byte)0 };
        }
    }
}
