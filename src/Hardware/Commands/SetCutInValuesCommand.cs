using System;
using System.Linq;
using ToolControlHardware.Communication.Commands;

namespace ToolControlDevice.Hardware.Commands
{
    /// <summary>
    /// Sends the white strip cut-ins the camera applies to its 288-row view: one top and one
    /// bottom value for each analysed drawer (first drawer, drawer 2, bottom drawer); the camera
    /// interpolates the drawers in between. Payload: count u8, count x top u8, count x bottom u8.
    /// </summary>
    public class SetCutInValuesCommand : AbstractCommandProvider
    {
        public SetCutInValuesCommand(int[] topCutIns, int[] bottomCutIns, Action<CommandResults> callback = null)
            : base(HardwareCommands.CameraCutInValues, callback)
        {
            if (topCutIns.Length != bottomCutIns.Length)
            {
                throw new ArgumentException("Top and bottom cut-ins differ in count");
            }

            mPayload = new[] { (byte)topCutIns.Length }
                .Concat(topCutIns.Select(v => (byte)Math.Max(0, Math.Min(255, v))))
                .Concat(bottomCutIns.Select(v => (byte)Math.Max(0, Math.Min(255, v))))
                .ToArray();
        }
    }
}
