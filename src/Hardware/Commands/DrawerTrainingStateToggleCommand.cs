using System;
using ToolControlHardware.Communication.Commands;

namespace ToolControlDevice.Hardware.Commands
{
    /// <summary>
    /// Puts a camera into training mode for one drawer (it then accepts region definitions for
    /// that drawer) or takes it out again. Payload: <c>[drawer, 0 = training on / 1 = off]</c>.
    /// </summary>
    public class DrawerTrainingStateToggleCommand : AbstractCommandProvider
    {
        public DrawerTrainingStateToggleCommand(int drawerNumber, bool trainingOn, Action<CommandResults> callback = null)
            : base(HardwareCommands.CameraDrawerTrainingState, callback)
        {
            mPayload = new[] { (byte)drawerNumber, (byte)(trainingOn ? 0 : 1) };
        }
    }
}
