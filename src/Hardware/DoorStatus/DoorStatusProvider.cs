/*
 * Claims DoorStatus messages from the device, acknowledges them, decodes them into DoorStatusData
 * and raises DoorStatusUpdated. Unlock and status requests are queued as commands through the
 * command executor. The acknowledgement goes straight to the hardware interface, bypassing the
 * executor's queue.
 */
using System;
using Common;
using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.DrawerState;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlHardware.Communication.Commands;

namespace ToolControlDevice.Hardware.DoorStatus
{
    public class DoorStatusProvider : IDoorStatusProvider, IHardwareMessageHandler
    {
        private readonly IHardwareInterface mHardwareInterface;
        private readonly IHardwareCommandExecuter mCommandExecutor;

        public event Action<DoorStatusData> DoorStatusUpdated;

        public DoorStatusProvider(IHardwareInterface hardwareInterface, IHardwareCommandExecuter commandExecutor)
        {
            mHardwareInterface = hardwareInterface;
            mCommandExecutor = commandExecutor;
        }

        #region IHardwareMessageHandler

        public bool HardwareMessageHandler(HardwareCommands command, byte[] payload)
        {
            // Only DoorStatus is claimed; returning false lets other handlers or the executor's
            // own switch see the message.
            if (command == HardwareCommands.DoorStatus)
            {
                ProcessDoorStatus(payload);
            }
            else return false;
            return true;
        }

        public void ProcessDoorStatus(byte[] payload)
        {
            // Ack the device so it stops sending the message.
            mHardwareInterface.CommandSend(HardwareCommands.responseReceivedSuccess, new byte[] { (byte)HardwareCommands.DoorStatusAck, 0 });

            // DoorStatusData reads bytes 0 and 1, so any other length is logged and no event is
            // raised.
            if (payload.Length != 2)
            {
                Log.Write(Log.Type.Error, $"Unexpected DoorStatus payload received: {payload.ToHexString()}");
                return;
            }

            DoorStatusData data = new DoorStatusData(payload);
            Log.Write(data.LogInfo());

            DoorStatusUpdated?.Invoke(data);
        }

        #endregion

        #region IDoorStatusProvider

        public void UnlockDoor(Action<CommandResults> callback)
        {
            mCommandExecutor.SendCommandToDevice(new UnlockDoorCommand(callback));
        }

        public void DoorStatusRequest(Action<CommandResults> callback)
        {
            mCommandExecutor.SendCommandToDevice(new DoorStatusRequestCommand(callback));
        }

        #endregion

        /// <summary>
        /// Always false, so the executor's own error handling runs for every error state.
        /// </summary>
        public bool ReportErrorStateHandler(ReportErrorStateErrors error)
        {
            return false;
        }
    }
}
