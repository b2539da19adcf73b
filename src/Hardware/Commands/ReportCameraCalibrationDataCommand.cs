using System;
using ToolControlDevice.Hardware.CameraBoard;
using ToolControlHardware.Communication.Commands;

namespace ToolControlDevice.Hardware.Commands
{
    /// <summary>
    /// Reads the calibration a camera holds in flash; the reply data is decoded by
    /// <see cref="CameraCalibrationData.FromPayload"/>.
    /// </summary>
    public class ReportCameraCalibrationDataCommand : AbstractDataCommandProvider<CameraCalibrationData>
    {
        public ReportCameraCalibrationDataCommand(Action<CommandResults, CameraCalibrationData, Action<CommandResults>> callback)
            : base(HardwareCommands.CameraReportCalData, callback)
        {
        }

        protected override CameraCalibrationData ParseData(byte[] responsePayload, int offset)
        {
            return CameraCalibrationData.FromPayload(responsePayload, offset);
        }
    }
}
