/*
 * Reads a button bar at one latch address. The constructor used decides both the query and the
 * callback. The bool form sends "RSS n" and expects "Pressed" or "Released". The int form sends
 * "RSS n Last" and expects "PB k", where k is the last button pressed. Finished calls the stored
 * callback directly rather than through the base's background task.
 */
namespace ToolControlDevice.Hardware.CommandsDralaNix
{
  using System;
  using Common;
  using Hardware.Commands;

  public class GetButtonBarStatusCommand : AbstractDralaNixCommandProvider
  {
    private readonly Action<CommandResults, int> mIntCallback;
    private readonly Action<CommandResults, bool> mBoolCallback;
    private bool mButtonIsPressed;
    /// <summary>
    /// Stays -1 unless a "PB" reply is parsed, so an error or timeout reports -1.
    /// </summary>
    private int mLastButtonPressed = -1;

    public GetButtonBarStatusCommand(int address, Action<CommandResults, bool> callback):base(null, false)
    {
      ValidateLatchAddress(address, false);

      this.mBoolCallback = callback;
      this.Payload = $"RSS {address}";
    }

    public GetButtonBarStatusCommand(int address, Action<CommandResults, int> callback):base(null, false)
    {
      ValidateLatchAddress(address, false);

      this.mIntCallback = callback;
      this.Payload = $"RSS {address} Last";
    }

    public override void Finished()
    {
      this.mIntCallback?.Invoke(this.mResult, this.mLastButtonPressed);
      this.mBoolCallback?.Invoke(this.mResult, this.mButtonIsPressed);
    }

    protected override bool ProcessResponseInternal(string response)
    {
      if (response == "Pressed")
      {
        this.mResult = CommandResults.Success;
        this.mButtonIsPressed = true;
        return true; // response is success and done
      }

      if (response == "Released")
      {
        this.mResult = CommandResults.Success;
        this.mButtonIsPressed = false;
        return true; // response is success and done
      }

      if (response.StartsWith("PB "))
      {
        var parts = response.Split(' ');
        // Example: "PB 7" splits into two parts and sets the last button to 7. "PB x" fails to
        // parse, is logged, and falls through to the base, which keeps waiting because the line
        // starts with neither "OK" nor "e".
        if (parts.Length == 2 && int.TryParse(parts[1], out var latchNumber))
        {
          this.mResult = CommandResults.Success;
          this.mLastButtonPressed = latchNumber;
          return true;
        }

        Log.Write(Log.Type.FAILURE, "Cannot parse button number from response: " + response);
      }

      return base.ProcessResponseInternal(response);
    }
  }
}
