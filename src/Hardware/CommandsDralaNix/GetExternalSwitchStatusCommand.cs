/*
 * Reads the external switch level. The single form sends "RES", or "RES n" when allCombined is
 * false, and a LO or HI reply ("RES LO" / "RES HI") ends it. The group form sends "RES ALL" and
 * collects "RES n LO|HI" lines, recording the low ones. It finishes when every expected address
 * has replied. Finished passes either the list of low latches or the single low flag to the stored
 * callback.
 */
namespace ToolControlDevice.Hardware.CommandsDralaNix
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using Common;
  using Hardware.Commands;

  public class GetExternalSwitchStatusCommand : AbstractDralaNixCommandProvider
  {
    private readonly List<int> mAddressesNotResponded;
    private readonly List<int> mReportedLowLatchNumbers = new List<int>();
    private readonly Action<CommandResults, List<int>> mGroupCallback;
    private readonly Action<CommandResults, bool> mSingleCallback;
    
    private bool mSingleSwitchLow;

    public GetExternalSwitchStatusCommand(int address, bool allCombined, Action<CommandResults, bool> callback):base(null, false)
    {
      this.mSingleCallback = callback;
      this.mAddressesNotResponded = new List<int>();
      // The address is ignored when allCombined is true.
      this.Payload = allCombined ? "RES" : $"RES {address}";
    }

    public GetExternalSwitchStatusCommand(List<int> expectedAddressResponses, Action<CommandResults, List<int>> callback):base(null, false)
    {
      // Unlike the door status command, there is no explicit null check, so a null list reaches
      // ToList and throws ArgumentNullException there. The list is copied, so the caller's list is
      // unchanged.
      this.mAddressesNotResponded = expectedAddressResponses.ToList();
      this.mGroupCallback = callback;
      this.Payload = "RES ALL";
    }

    public override void Finished()
    {
      this.mGroupCallback?.Invoke(mResult, mReportedLowLatchNumbers);
      this.mSingleCallback?.Invoke(mResult, this.mSingleSwitchLow);
    }

    protected override bool ProcessResponseInternal(string response)
    {
      // From single query
      if (response == "LO" || response == "RES LO")
      {
        this.mResult = CommandResults.Success;
        this.mSingleSwitchLow = true;
        return true; // response is success and done
      }
      if (response == "HI" || response == "RES HI")
      {
        mResult = CommandResults.Success;
        this.mSingleSwitchLow = false;
        return true;
      }

      // From query all
      var parts = response.Split(' ');
      if (parts.Length == 3)
      {
        if (parts[0] == "RES" && int.TryParse(parts[1], out var latchNumber))
        {
          // An address listed twice must reply twice, because Remove drops one entry per reply.
          // Replies from addresses that were not expected are still recorded when LO.
          this.mAddressesNotResponded.Remove(latchNumber);
          if(parts[2] == "LO")
          {
            this.mReportedLowLatchNumbers.Add(latchNumber);
          }

          // Example: expected [2]. "RES 2 LO" empties the list, records 2, and finishes with the
          // single flag set to true.
          if(this.mAddressesNotResponded.Count == 0)
          {
            this.mSingleSwitchLow = this.mReportedLowLatchNumbers.Count > 0;
            mResult = CommandResults.Success;
            return true; // We've got all the responses we're interested in
          }
        }
        else
        {
          Log.Write(Log.Type.FAILURE, "Cannot parse latch number from response: " + response);
        }
      }

      // A three-part line that does not parse is logged, then passed to the base. The base only
      // ends the command on an "OK" or "e" prefix.
      return base.ProcessResponseInternal(response);
    }
  }
}
