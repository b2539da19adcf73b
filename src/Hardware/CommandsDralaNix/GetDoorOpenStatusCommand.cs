/*
 * Reads door open state. The single form sends "RDS", or "RDS n" when allCombined is false, and a
 * DO or DC reply ("RDS DO" / "RDS DC") ends it. The group form sends "RDS ALL" and collects "RDS n
 * DO|DC" lines until every expected address has replied. The open ones are gathered into a list.
 * The public AllAddresses, Address and IsCombinedResult expose what was asked.
 */
namespace ToolControlDevice.Hardware.CommandsDralaNix
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using Common;
  using Hardware.Commands;

  public class GetDoorOpenStatusCommand : AbstractDralaNixCommandProvider
  {
    public bool AllAddresses { get; }
    public int Address { get; }

    public bool IsCombinedResult { get; }

    private readonly List<int> mAddressesNotResponded;
    private readonly List<int> mReportedOpenLatchNumbers = new List<int>();

    private readonly Action<CommandResults, List<int>> mGroupCallback;
    private readonly Action<CommandResults, bool> mSingleCallback;

    private bool mSingleDoorOpen;

    public GetDoorOpenStatusCommand(int address, bool allCombined, Action<CommandResults, bool> callback) : base(null, false)
    {
      this.AllAddresses = allCombined;
      this.Address = address;
      this.IsCombinedResult = allCombined;
      this.mAddressesNotResponded = new List<int>();
      this.mSingleCallback = callback;
      this.Payload = allCombined ? "RDS" : $"RDS {address}";
    }

    /// <summary>
    /// The group form turns off the base's logging of every raw response. The open doors are logged
    /// once, in Finished.
    /// </summary>
    public GetDoorOpenStatusCommand(List<int> expectedAddressResponses, Action<CommandResults, List<int>> callback) : base(null, false, logAllResponses: false)
    {
      this.AllAddresses = true;
      this.Address = -1;
      this.IsCombinedResult = false;

      if (expectedAddressResponses == null)
      {
        throw new ArgumentNullException(nameof(expectedAddressResponses));
      }

      // The list is copied, so the caller's list is not changed. An address listed twice must
      // reply twice, because Remove drops one entry per reply.
      this.mAddressesNotResponded = expectedAddressResponses.ToList();
      this.mGroupCallback = callback;
      this.Payload = "RDS ALL";
    }

    public override void Finished()
    {
      // AllAddresses is true both for the combined single query and for the group query, so both
      // log the open list. For the combined single query that list is always empty.
      if (AllAddresses)
      {
        Log.Write("Reported open doors: " + string.Join(", ", mReportedOpenLatchNumbers));
      }
      this.mGroupCallback?.Invoke(mResult, this.mReportedOpenLatchNumbers);
      this.mSingleCallback?.Invoke(mResult, this.mSingleDoorOpen);
    }

    protected override bool ProcessResponseInternal(string response)
    {
      // From single query
      if (response == "DO" || response == "RDS DO")
      {
        this.mSingleDoorOpen = true;
        mResult = CommandResults.Success;
        return true; // response is success and done
      }
      if (response == "DC" || response == "RDS DC")
      {
        this.mSingleDoorOpen = false;
        mResult = CommandResults.Success;
        return true;
      }

      // From query all
      var parts = response.Split(' ');
      // Only three-part lines are per-latch replies. Any other shape is logged as unexpected
      // before the base sees it, including "OK" and "e" lines that the base then ends.
      if (parts.Length == 3)
      {
        if (parts[0] == "RDS" && int.TryParse(parts[1], out var latchNumber))
        {
          // Example: expected [3, 5]. "RDS 3 DO" leaves [5] and records 3, then returns false
          // through the base. "RDS 5 DC" empties the list, sets the single flag to true because
          // one door is open, and finishes.
          this.mAddressesNotResponded.Remove(latchNumber);
          if(parts[2] == "DO")
          {
            this.mReportedOpenLatchNumbers.Add(latchNumber);
          }

          if(this.mAddressesNotResponded.Count == 0)
          {
            // This flag goes to the single-value callback, which only the single-form constructor
            // sets.
            this.mSingleDoorOpen = this.mReportedOpenLatchNumbers.Count > 0;
            mResult = CommandResults.Success;
            return true; // We've got all the responses we're interested in
          }
        }
        else
        {
          Log.Write(Log.Type.FAILURE, "Cannot parse latch number from response: " + response);
        }
      }
      else
      {
        Log.Write(Log.Type.FAILURE, "Unexpected response: " + response);
      }

      return base.ProcessResponseInternal(response);
    }
  }
}
