/*
 * Sends the door lock control command with the single payload byte 0x01; the command may be
 * retried.
 */
namespace ToolControlDevice.Hardware.Commands
{
  using System;
  using ToolControlHardware.Communication.Commands;

  public class UnlockDoorCommand : AbstractCommandProvider
  {
    public UnlockDoorCommand(Action<CommandResults> callback) : 
      base(HardwareCommands.DOOR_LOCK_CONTROL, callback, isRetriable: true)
    {
      mPayload = new byte[] { 0x01 };
    }
  }
}
