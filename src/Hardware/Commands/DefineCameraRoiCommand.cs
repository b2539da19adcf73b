/*
 * Builds a DefineROI command whose payload describes a region for the given camera region ID. The
 * region comes from the SIL returned by SilRotater.RotateSil90DegCW, not from silData as passed.
 * Success replies are not logged.
 */
using Common;
using System;
using System.Linq;
using ToolControlHardware.Communication.Commands;
using ToolControlOperations.FoamFiles;

namespace ToolControlDevice.Hardware.Commands
{
    public class DefineCameraRoiCommand : AbstractCommandProvider
    {
        public DefineCameraRoiCommand(int cameraRegionID, SilData silData, Action<CommandResults> callback) : base(HardwareCommands.DefineROI, callback, timeoutMillisecs: 2000, logSuccessResponse: false)
        {
            var rotatedSil = SilRotater.RotateSil90DegCW(silData);
            // The payload has ten header bytes, then for each run code 2 count bytes and 2 zero
            // terminator bytes, plus 4 bytes per strip. Example: run codes of 3 and 1 strips give
            // 10 + 2*4 + 4*4 = 34.
            int payloadSize = 10 + rotatedSil.RunCodes.Count * 4 + rotatedSil.RunCodes.SelectMany(rc => rc).Count() * 4;
            int idx = 0;
            mPayload = new byte[payloadSize];

            // Header order: region ID, Ulc X, Ulc Y, Width, Height, each as GetByte(0) then
            // GetByte(1).
            mPayload[idx++] = cameraRegionID.GetByte(0);
            mPayload[idx++] = cameraRegionID.GetByte(1);

            mPayload[idx++] = rotatedSil.Ulc.X.GetByte(0);
            mPayload[idx++] = rotatedSil.Ulc.X.GetByte(1);

            mPayload[idx++] = rotatedSil.Ulc.Y.GetByte(0);
            mPayload[idx++] = rotatedSil.Ulc.Y.GetByte(1);

            mPayload[idx++] = rotatedSil.Width.GetByte(0);
            mPayload[idx++] = rotatedSil.Width.GetByte(1);

            mPayload[idx++] = rotatedSil.Height.GetByte(0);
            mPayload[idx++] = rotatedSil.Height.GetByte(1);

            foreach (var runCode in rotatedSil.RunCodes)
            {
                int cnt = runCode.Count;
                mPayload[idx++] = cnt.GetByte(0);
                mPayload[idx++] = cnt.GetByte(1);
                foreach (var strip in runCode)
                {
                    mPayload[idx++] = strip.Offset.GetByte(0);
                    mPayload[idx++] = strip.Offset.GetByte(1);
                    mPayload[idx++] = strip.Length.GetByte(0);
                    mPayload[idx++] = strip.Length.GetByte(1);
                }
                // Two zero bytes close each run code's strip list.
                mPayload[idx++] = 0;
                mPayload[idx++] = 0;
            }
        }
    }
}
