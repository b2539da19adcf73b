using System;
using ToolControlDevice.Hardware.CameraBoard;
using ToolControlHardware.Communication.Commands;

namespace ToolControlDevice.Hardware.Commands
{
    /// <summary>
    /// Asks a camera for its health report (versions, serial number, voltages, temperature,
    /// status and enabled options); the reply data is read by <see cref="CameraHealthInfo"/>.
    /// </summary>
    public class ReportCameraHealthCommand : AbstractDataCommandProvider<CameraHealthInfo>
    {
        private readonly int mCameraId;

        public ReportCameraHealthCommand(int cameraId, Action<CommandResults, CameraHealthInfo, Action<CommandResults>> callback)
            : base(HardwareCommands.CameraStatus, callback)
        {
            mCameraId = cameraId;
        }

        protected override CameraHealthInfo ParseData(byte[] responsePayload, int offset)
        {
            return new CameraHealthInfo(mCameraId, responsePayload, offset);
        }
    }
}
