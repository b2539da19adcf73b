using System.Collections.Generic;
using System.Linq;
using Common;

namespace ToolControlDevice.Hardware.Toolbox
{
    /// <summary>
    /// Level 2 of tool detection: turns the level 1 result of every pocket of a drawer
    /// (<see cref="ToolDetectData.DetectionResult"/>: present, absent, wrong tool, no data; partial;
    /// colour tag read) into the pocket flags the confirmation steps work on.
    /// <list type="bullet">
    /// <item>Absent: the tool is out (Issued).</item>
    /// <item>Present: the tool is in. A tool the database has issued is a return that still needs
    /// confirming (not Confirmed), unless its colour tag was read, which identifies it.</item>
    /// <item>Wrong: another object sits in the pocket (Wrong); whether the tool is out is left as the
    /// database has it.</item>
    /// <item>No data: nothing changes, except for a tool on a pallet that was taken out, which went
    /// with its pallet.</item>
    /// </list>
    /// A colour tag read in a pocket whose tool carries another tag means tools of one part number
    /// were put back in each other's pockets: the tools are swapped to the pockets they are in. A
    /// tag no tool of the part number in this drawer carries marks the pocket Wrong. Tools whose
    /// issue or return needs a verification get the matching Requires flag.
    /// </summary>
    public static class ToolDetectorIntermediateProcessor
    {
        //---------------------------------------------------------------------------------------------
        public static void DetermineDetectionLevel2(List<ToolDetectData> drawerCache)
        {
            if (drawerCache == null)
            {
                return;
            }

            foreach (var pocket in drawerCache)
            {
                ApplyDetectedState(pocket, drawerCache);
            }

            ResolveColorTags(drawerCache);

            foreach (var pocket in drawerCache)
            {
                UpdateVerificationRequirements(pocket);
            }
        }

        //---------------------------------------------------------------------------------------------
        private static void ApplyDetectedState(ToolDetectData pocket, List<ToolDetectData> drawerCache)
        {
            var state = pocket.DetectionResult?.State ?? PocketStateDetection.DetectedState.NoData;
            bool issuedInDb = pocket.ToolData.IsIssued;

            if (state != PocketStateDetection.DetectedState.Absent && IsOnRemovedPallet(pocket, drawerCache))
            {
                state = PocketStateDetection.DetectedState.Absent;
            }

            switch (state)
            {
                case PocketStateDetection.DetectedState.Absent:
                    pocket.Issued = true;
                    pocket.Wrong = false;
                    pocket.Confirmed = true;
                    break;

                case PocketStateDetection.DetectedState.Present:
                    pocket.Issued = false;
                    pocket.Wrong = false;
                    // A return is confirmed at once when the tag read proves which tool came back.
                    pocket.Confirmed = !issuedInDb || TagMatchesTool(pocket);
                    break;

                case PocketStateDetection.DetectedState.Wrong:
                    pocket.Issued = issuedInDb;
                    pocket.Wrong = true;
                    pocket.Confirmed = true;
                    break;

                default:
                    pocket.Issued = issuedInDb;
                    pocket.Confirmed = true;
                    break;
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>A tool sitting on a pallet whose own pocket was seen empty.</summary>
        private static bool IsOnRemovedPallet(ToolDetectData pocket, List<ToolDetectData> drawerCache)
        {
            if (pocket.PalletParentId < 0)
            {
                return false;
            }

            var pallet = drawerCache.FirstOrDefault(p => p.IsPallet && p.Id == pocket.PalletParentId);
            return pallet?.DetectionResult?.State == PocketStateDetection.DetectedState.Absent;
        }

        //---------------------------------------------------------------------------------------------
        private static bool TagMatchesTool(ToolDetectData pocket)
        {
            int? detectedTag = pocket.DetectionResult?.ColorTag;
            return detectedTag.HasValue && pocket.ToolData.ToolInfo.ColorTag == detectedTag;
        }

        //---------------------------------------------------------------------------------------------
        private static void ResolveColorTags(List<ToolDetectData> drawerCache)
        {
            foreach (var pocket in drawerCache)
            {
                int? detectedTag = pocket.DetectionResult?.ColorTag;
                if (pocket.DetectionResult?.State != PocketStateDetection.DetectedState.Present || !detectedTag.HasValue ||
                    pocket.ToolData.ToolInfo.ColorTag == detectedTag)
                {
                    continue;
                }

                var owner = drawerCache.FirstOrDefault(p => p != pocket &&
                                                            p.ToolData.MasterTool.Id == pocket.ToolData.MasterTool.Id &&
                                                            p.ToolData.ToolInfo.ColorTag == detectedTag);
                if (owner == null)
                {
                    Log.Write(Log.Type.Warning, $"Pocket {pocket.Id}: colour tag {detectedTag.Value:X} belongs to no tool of part {pocket.ToolData.MasterTool.PartNumber} in this drawer");
                    pocket.Wrong = true;
                    pocket.Issued = pocket.ToolData.IsIssued;
                    pocket.Confirmed = true;
                    continue;
                }

                Log.Write($"Pocket {pocket.Id} holds the tool of pocket {owner.Id} (colour tag {detectedTag.Value:X}), swapping");
                pocket.SwapPockets(owner);
                ApplyDetectedState(pocket, drawerCache);
                ApplyDetectedState(owner, drawerCache);
            }
        }

        //---------------------------------------------------------------------------------------------
        private static void UpdateVerificationRequirements(ToolDetectData pocket)
        {
            var master = pocket.ToolData.MasterTool;
            bool beingIssued = pocket.Issued && !pocket.ToolData.IsIssued;
            bool beingReturned = !pocket.Issued && pocket.ToolData.IsIssued;

            pocket.RequiresVerifyToIssue = beingIssued && master?.IssueVerify != null && !pocket.IssueVerified;
            pocket.RequiresVerifyToReturn = beingReturned && master?.ReturnVerify != null && !pocket.ReturnVerified;
        }
    }
}
