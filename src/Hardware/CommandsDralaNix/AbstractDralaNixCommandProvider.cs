namespace ToolControlDevice.Hardware.CommandsDralaNix
{
  using System;
  using System.Text;
  using System.Threading.Tasks;
  using Common;
  using Hardware.Commands;
  using Hardware.Interfaces;
  using ToolControlHardware.Communication.Commands;

  /// <summary>
  /// Base for latch-board commands: ASCII lines out, text responses in, success or error taken from
  /// a reply that begins with "OK" or "e".
  /// </summary>
  public abstract class AbstractDralaNixCommandProvider : IHardwareCommandProvider
  {
    /// <summary>
    /// 127 marks an unassigned latch, yet ValidateLatchAddress still accepts it.
    /// </summary>
    public const int UNASSIGNED_LATCH_ADDRESS = 127; // Per PLC

    private readonly bool mLogSuccessResponse;
    private readonly bool mLogAllResponses = true;

    /// <summary>
    /// The ASCII payload of the command to be sent to the lock
    /// </summary>
    public string Payload { get; protected set; }

    /// <summary>
    /// Called by devices when the command is completed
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
    /// Gets the timeout in milliseconds for this command
    /// </summary>
    public int TimeoutMillisecs { get; protected set; }

    /// <summary>
    /// Local storage of request results until call to finished to allow transactional nature of callbacks
    /// </summary>
    protected CommandResults mResult = CommandResults.Timeout;

    protected AbstractDralaNixCommandProvider(Action<CommandResults> callback, bool logSuccessResponse = true, bool logAllResponses = true, int timeoutMillisecs = 2000)
    {
      this.ResultsCallback = callback;
      this.mLogSuccessResponse = logSuccessResponse;
      this.mLogAllResponses = logAllResponses;
      this.TimeoutMillisecs = timeoutMillisecs;
    }

    /// <summary>
    /// Gets the HW Command Id of this command.
    /// </summary>
    /// <returns></returns>
    public HardwareCommands GetHardwareCommand()
    {
      return HardwareCommands.DRALANIX_LATCH_INTERFACE;
    }

    /// <summary>
    /// The command payload to execute. Here we send the LATCH payload and framing bytes needed 
    /// to communicate with the Dralanix latch board.
    /// </summary>
    public byte[] GetCommandPayload()
    {
      Log.Write($"Sending {this.Payload}");
      // The board reads CRLF-terminated lines, so the terminator is appended here.
      return Encoding.ASCII.GetBytes(this.Payload + "\r\n");
    }

    /// <summary>
    /// Called automatically when the command has been completed
    /// </summary>
    public virtual void Finished()
    {
      // The callback runs on a pool thread, so the caller must not assume it runs on the
      // completing thread or in order.
      Task.Run(() =>
      {
        this.ResultsCallback?.Invoke(mResult);
      });
    }

    /// <summary>
    /// Processes the hardware command response
    /// </summary>
    /// <param name="responsePayload">The response payload</param>
    /// <returns>True means done, false means keep waiting for more responses</returns>
    public bool ProcessResponse(byte[] responsePayload)
    {
      if (mLogAllResponses)
      {
        Log.Write(Encoding.ASCII.GetString(responsePayload).Trim());
      }

      var done = this.ProcessResponseInternal(Encoding.ASCII.GetString(responsePayload).Trim());
      return done;
    }

    /// <summary>
    /// Internal logic to process the response. Derived classes should call this and return the value.
    /// </summary>
    /// <param name="response"></param>
    /// <returns></returns>
    protected virtual bool ProcessResponseInternal(string response)
    {
      // Any reply starting with "OK" ends the command with success; Response is never set here, so
      // its log value stays at the default.
      if(response.StartsWith("OK"))
      {
        mResult = CommandResults.Success;
        if(mLogSuccessResponse)
        {
          Log.Write($"{this.Payload} {DeviceID}: {this.Response}");
        }
        return true;
      }

      if (response.StartsWith("e"))
      {
        mResult = CommandResults.Error;
        Log.Write(Log.Type.FAILURE, $"{this.Payload} {DeviceID}: {response}");
        return true;
      }

      // Returning false keeps the command waiting for more lines until the timeout, which leaves
      // mResult at Timeout.
      return false;
    }

    /// <summary>
    /// Verifies the appropriateness of the given address. 
    /// </summary>
    /// <param name="address">The address to validate</param>
    /// <param name="allAddresses">If true, address will be ignored, else range will be validated.</param>
    /// <exception cref="ArgumentOutOfRangeException"></exception>
    public static void ValidateLatchAddress(int address, bool allAddresses)
    {
      if (!allAddresses)
      {
        if (address < 1 || address > UNASSIGNED_LATCH_ADDRESS)
        {
          // The check lets 127 through even though the message says 1-126.
          throw new ArgumentOutOfRangeException(nameof(address), "[1-126]");
        }
      }
    }
  }
}
