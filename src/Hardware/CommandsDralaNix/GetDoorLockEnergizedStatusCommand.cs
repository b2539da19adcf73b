/*
 * Reads lock energized state. The single form sends "RLS", or "RLS n" when allCombined is false,
 * and one reply of OP or CL ("RES OP" / "RES CL") ends it. The group form sends "RLS ALL" and
 * collects "RES n OP|CL" lines. Each such line removes n from the pending list and records n when
 * it is OP, until the list is empty. Finished then calls whichever callback the constructor
 * stored.
 */
namespace ToolControlDevice.Hardware.CommandsDralaNix
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using Common;
  using Hardware.Commands;

  public class GetDoorLockEnergizedStatusCommand : AbstractDralaNixCommandProvider
  {
    private readonly List<int> mAddressesNotResponded;
    private readonly List<int> mReportedEnergizedLockLatchNumbers = new List<int>();
    private readonly Action<CommandResults, List<int>> mGroupCallback;
    private readonly Action<CommandResults, bool> mSingleCallback;

    private bool mSingleLockEnergized;

    public GetDoorLockEnergizedStatusCommand(int address, bool allCombined, Action<CommandResults, bool> callback) : base(null, false)
    {
      this.mSingleCallback = callback;
      this.mAddressesNotResponded = new List<int>();
      // The address is ignored when allCombined is true.
      this.Payload = allCombined ? "RLS" : $"RLS {address}";
    }

    public GetDoorLockEnergizedStatusCommand(List<int> expectedAddressResponses, Action<CommandResults, List<int>> callback) : base(null, false)
    {
      this.mGroupCallback = callback;

      // The list is copied, so the caller's list is not changed. A null list makes ToList throw
      // ArgumentNullException. An address listed twice must reply twice, because Remove drops one
      // entry per reply.
      this.mAddressesNotResponded = expectedAddressResponses.ToList();
      this.Payload = "RLS ALL";
    }

    public override void Finished()
    {
      this.mGroupCallback?.Invoke(mResult, this.mReportedEnergizedLockLatchNumbers);
      this.mSingleCallback?.Invoke(mResult, this.mSingleLockEnergized);
    }

    protected override bool ProcessResponseInternal(string response)
    {
      // single response without addressing
      if (response == "OP" || response == "RES OP")
      {
        this.mSingleLockEnergized = true;
        this.mResult = CommandResults.Success;
        return true; // response is success and done
      }
      if (response == "CL" || response == "RES CL")
      {
        this.mSingleLockEnergized = false;
        this.mResult = CommandResults.Success;
        return true; // response is success and done
      }

      // From query all
      var parts = response.Split(' ');
      if (parts.Length == 3)
      {
        if (parts[0] == "RES" && int.TryParse(parts[1], out var latchNumber))
        {
          // Replies from addresses that were never expected still get recorded if OP. With an
          // empty pending list, the first three-part RES line completes the command.
          this.mAddressesNotResponded.Remove(latchNumber);
          if (parts[2] == "OP")
          {
            this.mReportedEnergizedLockLatchNumbers.Add(latchNumber);
          }

          // Example: expected [3, 5]. "RES 3 OP" leaves [5] and records 3. "RES 5 CL" empties the
          // list and finishes with [3].
          if (this.mAddressesNotResponded.Count == 0)
          {
            this.mSingleLockEnergized = this.mReportedEnergizedLockLatchNumbers.Count > 0;
            this.mResult = CommandResults.Success;
            return true; // We've got all the responses we're interested in
          }
        }
        else
        {
          Log.Write(Log.Type.FAILURE, "Cannot parse latch number from response: " + response);
        }
      }

      // Pending group replies reach here and return false, because "RES" starts with neither "OK"
      // nor "e".
      return base.ProcessResponseInternal(response);
    }
  }
}
