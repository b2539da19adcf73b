namespace ToolControlDevice.Hardware.Commands
{
  using System;
  using Common;
  using ToolControlDevice.Hardware.Interfaces;
  using ToolControlHardware.Communication.Commands;

  /// <summary>
  /// Command to get the drawer lock status. (e.i. Was it physically opened?)
  /// </summary>
  public class GetLockStateCommand : IHardwareCommandProvider
  {
    /// <summary>
    /// Called when the command is complete
    /// </summary>
    private Action<CommandResults, bool, Action<CommandResults>> mDataCallback;

    /// <summary>
    /// The results callback provided by IHardwareCommandProvider
    /// </summary>
    public Action<CommandResults> ResultsCallback { get; set; }

    /// <summary>
    /// The response code of this command. Not valid until ProcessResponse returns.
    /// </summary>
    public HardwareResponseCodes Response { get; private set; }

    /// <summary>
    /// Gets or sets the device ID to this CommandProvider
    /// </summary>
    public string DeviceID { get; set; }

    /// <summary>
    /// Local storage of request results until call to finished to allow transactional nature of callbacks
    /// </summary>
    private CommandResults mResult = CommandResults.Timeout;

    /// <summary>
    /// Isa locked? Valid only after ProcessResponse returns successful result
    /// </summary>
    private bool mIsLocked;

    /// <summary>
    /// The timeout
    /// </summary>
    public int TimeoutMillisecs { get; set; } = 2000;

    /// <summary>
    /// Command to get the current drawer lock state
    /// </summary>
    /// <param name="callback"></param>
    public GetLockStateCommand(Action<CommandResults, bool, Action<CommandResults>> callback)
    {
      // When this callback is set, it receives ResultsCallback and so takes over reporting the
      // result.
      this.mDataCallback = callback;
    }

    /// <summary>
    /// The Hardware command to execute
    /// </summary>
    /// <returns></returns>
    public HardwareCommands GetHardwareCommand()
    {
      return HardwareCommands.GET_LOCK_STATE;
    }

    /// <summary>
    /// The command payload to execute
    /// </summary>
    /// <returns></returns>
    public byte[] GetCommandPayload()
    {
      return new byte[0];
    }

    /// <summary>
    /// Processes the hardware command response
    /// </summary>
    /// <param name="responsePayload">The response payload</param>
    /// <returns>True means done, false means keep waiting for more responses</returns>
    public bool ProcessResponse(byte[] responsePayload)
    {
      // Needs a status byte at 1 and the lock byte at 2; shorter payloads count as an error and
      // end the command.
      if (responsePayload.Length < 3)
      {
        mResult = CommandResults.Error;
        return true;
      }

      Response = (HardwareResponseCodes)responsePayload[1];
      if (Response == HardwareResponseCodes.SUCCESS)
      {
        mResult = CommandResults.Success;
        // A zero byte means locked; any other value means unlocked.
        mIsLocked = (responsePayload[2] == 0x00);
      }
      else
      {
        mResult = CommandResults.Error;
      }

      // Only failures are logged, so routine polling stays out of the log.
      if (mResult != CommandResults.Success)
      {
        LogResult(responsePayload);
      }

      // Always done, even if it returns error
      return true;
    }

    /// <summary>
    /// Logs the result of the command
    /// </summary>
    /// <param name="responsePayload">Response payload from the device</param>
    private void LogResult(byte[] responsePayload)
    {
      string result = $"{HardwareCommands.GET_LOCK_STATE}: {mResult} {mIsLocked} (payload {responsePayload.ToHexString()})";
      Log.Write(result);
    }

    /// <summary>
    /// Called automatically when the command has been completed
    /// </summary>
    public void Finished()
    {
      // Inform our state machine by sending the final result
      if (mDataCallback != null)
      {
        mDataCallback?.Invoke(mResult, mIsLocked, ResultsCallback);
        mDataCallback = null;
      }
      else
      {
        ResultsCallback?.Invoke(mResult);
      }

      ResultsCallback = null;
    }
  }
}
