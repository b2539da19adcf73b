using System;
using Common;
using ToolControlDevice.Hardware.Commands;
using ToolControlHardware.Communication.Commands;


namespace ToolControlDevice.Hardware.DrawerState
{
    public class DrawerStateChangeEventProvider : IDrawerStateChangeEventProvider, IHardwareMessageHandler
    {
        public event Action<DrawerStateChangeData> DrawerStateChangedEvent;

        public DrawerStateChangeData DrawerStateStatus { get; private set; }

        public DrawerStateChangeEventProvider()
        {
            DrawerStateStatus = new DrawerStateChangeData();
        }

        /// <summary>
        /// Claims only DrawerOpenCloseEvent. Returning false lets other handlers and the executor's
        /// switch see the message.
        /// </summary>
        public bool HardwareMessageHandler(HardwareCommands command, byte[] payload)
        {
            if (command == HardwareCommands.DrawerOpenCloseEvent)
            {
                ProcessBoxStatusCommand(payload);                
            }
            else return false;
            return true;
        }

        /// <summary>
        /// Process the incoming drawer state event
        /// </summary>
        /// <remarks>
        /// Handles the drawer state event coming from the device and publishes the new state.
        /// Payload Looks like this: drawer open: { HdrExternal(3e), DrawerOpenCloseEvent(5), DrawerNumber(x) }
        /// Payload Looks like this: drawer closed: { HdrExternal(3e), DrawerOpenCloseEvent(5), 00, G|B, drawer#, line#, line# }
        /// </remarks>
        public void ProcessBoxStatusCommand(byte[] payload)
        {
            DrawerStateChangeData data = new DrawerStateChangeData(payload);
            Common.Log.Write(data.LogInfo());

            // Stored before the event is raised, so subscribers that read DrawerStateStatus see
            // the new value. The event runs on the thread that delivered the message.
            DrawerStateStatus = data;

            DrawerStateChangedEvent?.Invoke(data);

        }

        /// <summary>
        /// Never claims an error, so error reports fall through to the executor.
        /// </summary>
        public bool ReportErrorStateHandler(ReportErrorStateErrors error)
        {
            return false;
        }
    }
}
