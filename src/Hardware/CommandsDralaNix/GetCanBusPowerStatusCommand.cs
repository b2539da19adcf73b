/*
 * Queries CAN bus power. The bool form sends "RBS", and a reply of "RBS OK" or "RBS FL" ends it
 * with the fault flag. The string form sends "RBS ALL" and only finishes on a line starting with
 * "<". That whole line is passed to the callback.
 */
namespace ToolControlDevice.Hardware.CommandsDralaNix
{
  using System;
  using Hardware.Commands;

  public class GetCanBusPowerStatusCommand : AbstractDralaNixCommandProvider
  {
    private readonly Action<CommandResults, string> mStringCallback;
    private readonly Action<CommandResults, bool> mBoolCallback;
    private bool mAnyHasFault = false;
    private string mStatusString = null;
    private readonly bool mQueryAllMode = false;

    public GetCanBusPowerStatusCommand(Action<CommandResults, bool> callback) : base(null, false)
    {
      this.mBoolCallback = callback;
      this.Payload = "RBS";
    }

    public GetCanBusPowerStatusCommand(Action<CommandResults, string> callback):base(null, false)
    {
      this.mStringCallback = callback;
      this.mQueryAllMode = true;
      this.Payload = "RBS ALL";
    }

    public override void Finished()
    {
      // mStatusString stays null if no "<" line arrived, for example on an "e" error reply or a
      // timeout.
      this.mStringCallback?.Invoke(this.mResult, mStatusString);
      this.mBoolCallback?.Invoke(this.mResult, this.mAnyHasFault);
    }

    protected override bool ProcessResponseInternal(string response)
    {
      if (response == "RBS OK")
      {
        mAnyHasFault = false;
        mResult = CommandResults.Success;
        // In query-all mode the summary line is recorded but returns false, so the command waits
        // for the "<" status line.
        return !mQueryAllMode; // response is success
      }

      if (response == "RBS FL")
      {
        mAnyHasFault = true;
        mResult = CommandResults.Success;
        return !mQueryAllMode; // response is success
      }

      if (response.StartsWith("<"))
      {
        mStatusString = response;
        mResult = CommandResults.Success;
        return true;
      }

      return base.ProcessResponseInternal(response);
    }
  }
}
