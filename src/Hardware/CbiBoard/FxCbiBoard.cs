using System.Text;
using ToolControlHardware.Communication.Commands;

namespace ToolControlDevice.Hardware.CbiBoard
{
    /// <summary>
    /// Executes DralaNix commands over the socket, with no retries, and passes every reply line to
    /// the door-state parser too.
    /// </summary>
    public class FxCbiBoard : ToolControlDevice.Hardware.Commands.AbstractHardwareCommandExecutor
    {
        private const int COMMAND_RETRY_ATTEMPTS = 0;

        public DoorStateChangeEventProvider DoorStateChangeEventProvider { get; }

        public FxCbiBoard(HardwareInterface hwInterface) 
            : base(hwInterface, "Fx CBI Board", COMMAND_RETRY_ATTEMPTS, 0, false)
        {
            DoorStateChangeEventProvider = new DoorStateChangeEventProvider();
        }

        protected override string PayloadConvertToString(byte[] payload) 
        {
            return Encoding.ASCII.GetString(payload);
        }

        protected override void OnHardwareInterfaceMessageReceivedEvent(HardwareCommands command, byte[] payload)
        {
            if (command == HardwareCommands.DralaNix_Command_Response)
            {
                // Door lines are checked before normal reply handling, so unsolicited door events
                // are seen whether or not a command is waiting.
                DoorStateChangeEventProvider.CheckResponseForDoorStateChanged(payload);
                // received when requested or unsolicited after timeout
                ProcessResponse(payload, true);
                return;
            }
            base.OnHardwareInterfaceMessageReceivedEvent(command, payload);
        }
    }
}
