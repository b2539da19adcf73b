namespace ToolControlDevice.Hardware.Commands
{
  using System;
  using ToolControlHardware.Communication.Commands;

  /// <summary>
  /// Tells the Master processor to shutdown and reboot. 
  /// Typically used to load new application firmware.
  /// </summary>
  public class RebootCommand : AbstractCommandProvider
  {
    public RebootCommand(Action<CommandResults> callback) : 
      base(HardwareCommands.SELF_TEST_MODE_CONTROL, callback, isRetriable: false)
    {
      // Reboot goes through the self-test mode command; it is not retriable because a resend could
      // reach a board that is already restarting.
      mPayload = new byte[] { 0xA3 };
    }
  }
}
