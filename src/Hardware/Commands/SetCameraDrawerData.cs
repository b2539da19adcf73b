using System;
using System.Collections.Generic;
using ToolControlHardware.Communication.Commands;
using static ToolControlDevice.Hardware.CameraBoard.CameraCalibrationData;

namespace ToolControlDevice.Hardware.Commands
{
    /// <summary>
    /// Writes one drawer's calibration to a camera: fid spacing in dewarped pixels, dot location
    /// (column of the position strip centre in the view, 0 for cameras that do not see it) and the
    /// rotation correction. Payload: drawer u8, spacing f32, dot location i16, RCP A, B, C, D, Tx, Ty
    /// as f32, little-endian.
    /// </summary>
    public class SetCameraDrawerData : AbstractCommandProvider
    {
        public SetCameraDrawerData(int drawerId, double fidSpacing, int dotLocation, AffineTransform rcp, Action<CommandResults> callback = null)
            : base(HardwareCommands.CameraDrawerData, callback)
        {
            rcp = rcp ?? new AffineTransform();
            var payload = new List<byte> { (byte)drawerId };
            payload.AddRange(BitConverter.GetBytes((float)fidSpacing));
            payload.Add((byte)(dotLocation & 0xFF));
            payload.Add((byte)((dotLocation >> 8) & 0xFF));
            foreach (var value in new[] { rcp.A, rcp.B, rcp.C, rcp.D, rcp.Tx, rcp.Ty })
            {
                payload.AddRange(BitConverter.GetBytes(value));
            }

            mPayload = payload.ToArray();
        }
    }
}
