using System;
using ToolControlHardware.Communication.Commands;
using static ToolControlDevice.Hardware.CameraBoard.CameraCalibrationData;

namespace ToolControlDevice.Hardware.Commands
{
    /// <summary>
    /// Sends chip window, exposure and gains to a camera; the camera uses them at once (burning
    /// them into flash is BurnCameraWindowDataCommand). The payload holds eleven 4-byte fields,
    /// <c>[present flag, 0, value u16 little-endian]</c>, in this order: RowStart, RowSize,
    /// ColumnStart, ColumnSize, (reserved), ShutterWidth, RedGain, Green1Gain, Green2Gain, BlueGain,
    /// TargetIntensity. A value the configuration leaves unset goes out with flag 0 and the camera
    /// keeps its own.
    /// </summary>
    public class SendCalDataCommand : AbstractCommandProvider
    {
        private const int FIELD_SIZE = 4;

        public SendCalDataCommand(CameraChipConfigData configData, Action<CommandResults> callback = null)
            : base(HardwareCommands.CameraCalData, callback)
        {
            int?[] fields =
            {
                configData.RowStart, configData.RowSize, configData.ColumnStart, configData.ColumnSize, null,
                configData.ShutterWidth, configData.RedGain, configData.Green1Gain, configData.Green2Gain, configData.BlueGain,
                configData.TargetIntensity
            };

            mPayload = new byte[fields.Length * FIELD_SIZE];
            for (int i = 0; i < fields.Length; i++)
            {
                if (fields[i].HasValue)
                {
                    int value = fields[i].Value;
                    mPayload[i * FIELD_SIZE] = 1;
                    mPayload[i * FIELD_SIZE + 2] = (byte)(value & 0xFF);
                    mPayload[i * FIELD_SIZE + 3] = (byte)((value >> 8) & 0xFF);
                }
            }
        }
    }
}
