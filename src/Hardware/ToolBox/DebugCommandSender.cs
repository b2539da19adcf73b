/*
 * Puts the toolbox into maintenance mode and then sends one debug command to every camera, as a
 * chain of callbacks started from the constructor. A failure at either step shows a message
 * overlay and stops the chain.
 */
using System.Collections.Generic;
using System.Linq;
using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlHardware.Communication.Commands;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace ToolControlDevice.Hardware.Toolbox
{
    public class DebugCommandSender
    {
        private IToolboxHAL mHal;
        private ToolControlDevice.Hardware.Interfaces.IHardwareCommandProvider mCommand;
        private IDeviceInfo mInfo;
        public DebugCommandSender(IToolboxHAL hal, IHardwareCommandProvider command, IDeviceInfo info)
        {
            mHal = hal;
            mCommand = command;
            mInfo = info;

            // Creating the sender is enough to start the sequence. The command is only sent after
            // maintenance mode reports success.
            SendMaintMode();
        }

        private void SendMaintMode()
        {
            mHal.SetSystemModeManaged(new ToolBoxOpenHelper(mInfo, SystemModes.Maintenance, OnSendMaintModeResult));
        }

        private void OnSendMaintModeResult(ConditionCodes result)
        {
            if (result != ConditionCodes.Success)
            {
                new MessageOverlayVM("Failed to enter maintenance mode", mInfo).Launch();
                return;
            }

            SendCommand();
        }

        private void SendCommand()
        {
            // Each camera gets its own queue holding just this one command. The multi-queue object
            // reports one combined result to the callback.
            new MultiHardwareCommandQueues(
                mHal.CameraSetInterface.Select(cam => new HardwareCommandQueue(cam, ConditionLocations.DebugCommand,
                                                                                    new List<IHardwareCommandProvider> { mCommand })).ToList(),
                OnSendCommandCommandResult);
        }

        private void OnSendCommandCommandResult(ConditionInfo result)
        {
            // On success nothing further happens. The sender does not switch the toolbox out of
            // maintenance mode.
            if (result.Condition != ConditionCodes.Success)
            {
                new MessageOverlayVM("Failed to send command", mInfo).Launch();
                return;
            }
        }
    }
}
