using System;
using ToolControlHardware.Communication.Commands;
using ToolControlSystem.Enums;

namespace ToolControlDevice.Hardware.Commands
{
    /// <summary>
    /// Tells a camera which drawer images to send after a scan: the best (half resolution) images
    /// or full resolution ones. <c>temporary</c> keeps the choice only until the camera restarts
    /// (training switches to full resolution for a while); otherwise it is stored in flash.
    /// Payload: <c>[option, temporary 1 / stored 0]</c>.
    /// </summary>
    public class SetAuditImageOptionsCommand : AbstractCommandProvider
    {
        public SetAuditImageOptionsCommand(ImageStorageOptions options, bool temporary, Action<CommandResults> callback = null)
            : base(HardwareCommands.CameraAuditImageOptions, callback)
        {
            mPayload = new[] { (byte)options, (byte)(temporary ? 1 : 0) };
        }
    }
}
