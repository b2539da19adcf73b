namespace ToolControlDevice.Hardware.Commands
{
  using System;
  using ToolControlHardware.Communication.Commands;

  /// <summary>
  /// Command to set the firmware system mode, normally the idle mode
  /// </summary>
  public class SetSystemModeCommand : AbstractCommandProvider
  {
    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="callback"></param>
    /// <param name="newMode"></param>
    public SetSystemModeCommand(SystemModes newMode, Action<CommandResults> callback) : 
      base(HardwareCommands.SYSTEM_MODE_CONTROL, callback, isRetriable: false, timeoutMillisecs:10000)
    {
      this.CommandedMode = newMode;
      mPayload = new byte[] { (byte)newMode };
    }

    /// <summary>
    /// Get the commanded mode for this instance
    /// </summary>
    public SystemModes CommandedMode { get; }

    /// <inheritdoc />
    protected override string GetCommandDetailLogString()
    {
      return $"{mCommand} ({CommandedMode}) {this.DeviceID}";
    }
  }
}
