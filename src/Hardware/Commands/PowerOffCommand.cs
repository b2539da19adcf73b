using System;
using ToolControlHardware.Communication.Commands;

namespace ToolControlDevice.Hardware.Commands
{
    /// <summary>
    /// Tells the system power controller (PI lock board or battery control board) to remove the
    /// system's power after the given delay, so the PC has time to shut down. Payload: delay in
    /// seconds, u16 little-endian.
    /// </summary>
    public class PowerOffCommand : AbstractCommandProvider
    {
        public PowerOffCommand(int delaySeconds, Action<CommandResults> callback)
            : base(HardwareCommands.POWER_OFF, callback)
        {
            int delay = Math.Max(0, Math.Min(ushort.MaxValue, delaySeconds));
            mPayload = new[] { (byte)(delay & 0xFF), (byte)((delay >> 8) & 0xFF) };
        }
    }
}
