namespace ToolControlDevice.Hardware.Commands
{
  using System;
  using ToolControlHardware.Communication.Commands;

  /// <summary>
  /// Sets the state of either the front LEDs or back LEDs
  /// </summary>
  public class SetSystemLedStateCommand : AbstractCommandProvider
  {
    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="isFrontLeds"></param>
    /// <param name="isOn"></param>
    /// <param name="callback"></param>
    public SetSystemLedStateCommand(bool isFrontLeds, bool isOn, Action<CommandResults> callback)
        : base(HardwareCommands.SET_LED_STATE, callback, isRetriable: true)
    {
      // First byte is on/off; second chooses the bank, 0x41 for front and 0x40 for back.
      mPayload = new byte[] { (byte)(isOn ? 1 : 0), ((isFrontLeds) ? (byte)0x41 : (byte)0x40) };
    }
  }
}
