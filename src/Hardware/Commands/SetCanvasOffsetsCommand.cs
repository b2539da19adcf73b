using System;
using System.Collections.Generic;
using ToolControlHardware.Communication.Commands;

namespace ToolControlDevice.Hardware.Commands
{
    /// <summary>
    /// Sends the whole canvas offset table to a camera: for every drawer, the canvas offset of
    /// every camera. Payload: drawer count u8, camera count u8, then per drawer the offsets as
    /// i16 little-endian; drawers with fewer offsets are padded with 0.
    /// </summary>
    public class SetCanvasOffsetsCommand : AbstractCommandProvider
    {
        public SetCanvasOffsetsCommand(IList<int[]> offsetsPerDrawer, Action<CommandResults> callback = null)
            : base(HardwareCommands.CameraCanvasOffsets, callback)
        {
            int numCameras = 0;
            foreach (var offsets in offsetsPerDrawer)
            {
                numCameras = Math.Max(numCameras, offsets?.Length ?? 0);
            }

            mPayload = new byte[2 + offsetsPerDrawer.Count * numCameras * 2];
            mPayload[0] = (byte)offsetsPerDrawer.Count;
            mPayload[1] = (byte)numCameras;
            int index = 2;
            foreach (var offsets in offsetsPerDrawer)
            {
                for (int cam = 0; cam < numCameras; cam++)
                {
                    short value = (short)(offsets != null && cam < offsets.Length ? offsets[cam] : 0);
                    mPayload[index++] = (byte)(value & 0xFF);
                    mPayload[index++] = (byte)((value >> 8) & 0xFF);
                }
            }
        }
    }
}
