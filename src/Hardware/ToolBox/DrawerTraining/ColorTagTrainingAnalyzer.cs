/*
 * Compares the color tags the cameras detected in one drawer with the tags stored on the tools of
 * its trained pockets, and returns the changes for a training session to confirm. All reads run
 * inside one TransactionScope on the caller's connection. Each trained signature is matched by
 * camera IDs to a signature freshly loaded for the drawer. GetTagCandidateForPocketRegions picks
 * that pocket's detected tag, and the tag, stored tool, ROI and master tool are wrapped in a
 * ColorTagChangeInfo. Validation passes then run in a fixed order, each throwing one
 * ToolControlValidationException with every error of that pass: per-pocket errors, duplicate
 * detected tags, bad tag values, and tags already owned by a tool that IsValidSwapCandidate
 * rejects.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Transactions;
using Common;
using ToolControlDatabase;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;
using ToolControlDatabase.Validators;
using ToolControlDevice.Hardware.CameraBoard;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware.Toolbox.DrawerTraining
{
    /// <summary>
    /// Holds no state; every call builds its own database helpers on the connection it is given.
    /// </summary>
    public static class ColorTagTrainingAnalyzer
    {
        /// <summary>
        /// Throws ToolControlValidationException rather than returning a partial list. Returns an
        /// empty list when no tags are detected, or when every pocket reports no change.
        /// </summary>
        public static List<ColorTagChangeInfo> AnalyzeColorTagsForChanges(int drawerNumber, int deviceLocationId,
            List<TagRegionData>[] tagDetectionData, List<PocketSignatureFull> trainedPocketSignatures, DbConnection dbConnection, IUserDefinedFieldCacheProvider udfCache)
        {
            var validationErrors = new List<ValidationError>();
            var changeCandidate = new List<ColorTagChangeInfo>();
            var currentChangeList = new List<ColorTagChangeInfo>();

            // The connection is enlisted in the ambient transaction. Complete is reached only when
            // nothing has thrown, so any exception leaves the scope uncompleted and the enlisted
            // work is rolled back when it is disposed.
            using (var transactionScope = new TransactionScope())
            {

                dbConnection.EnlistTransaction(Transaction.Current);
                var pocketSignatureDb = new PocketSignaturesDb(dbConnection, deviceLocationId);
                var toolsDb = new ToolsDb(dbConnection);
                var toolGetter = new WcfToolGetter(dbConnection);
                var masterToolGetter = new WcfMasterToolGetter(dbConnection, udfCache);
                var roiGetter = new WcfRoiGetter(dbConnection);

                // Signatures are reloaded from the database for this drawer, and the trained ones
                // passed in are paired with them by camera IDs, not by list position.
                var freshDrawerSignature = (from ps in pocketSignatureDb.GetListForDrawer(drawerNumber)
                                            select new PocketSignatureFull(ps, false)).ToList();
                foreach (var stalePocketSignature in trainedPocketSignatures)
                {
                    // Only validation exceptions are caught, so every pocket is still examined and
                    // all of their errors are reported together. The ToolControlException for a
                    // missing signature or tool is not caught here and leaves the method.
                    try
                    {
                        var freshPocketSignature = freshDrawerSignature.FirstOrDefault(fts => fts.Signature.CameraIdsMatch(stalePocketSignature.Signature));
                        if (freshPocketSignature == null)
                        {
                            throw new ToolControlException(new ConditionInfo(ConditionCodes.MsgOperationFailed, ConditionLocations.TrainEdcTrayColorTagChanges,
                                string.Format("matching pocket signature not found, pocket ID = {0}",
                                    stalePocketSignature.DataSignature.PocketID)));
                        }

                        // Null means no camera gave a clear winner for this pocket's regions. Two
                        // different winners throw a validation exception, which the catch below
                        // collects.
                        var tagCandidate = GetTagCandidateForPocketRegions(freshPocketSignature.Signature.Regions, tagDetectionData);

                        var event314ToolData = toolGetter.GetByPocketId(freshPocketSignature.DataSignature.PocketID);

                        if (event314ToolData == null)
                        {
                            throw new ToolControlException(new ConditionInfo(ConditionCodes.MsgOperationFailed, ConditionLocations.TrainEdcTrayColorTagChanges,
                                string.Format("previous tool not found, pocket ID = {0}",
                                    freshPocketSignature.DataSignature.PocketID)));
                        }

                        if (tagCandidate != null || event314ToolData.ColorTag != null)
                        {
                            // Don't report null -> null, no change
                            //
                            currentChangeList.Add(new ColorTagChangeInfo(freshPocketSignature.Signature.Regions.First().CameraRegionID,
                                                                         event314ToolData.ColorTag,
                                                                         tagCandidate,
                                                                         roiGetter.GetByPocketId(freshPocketSignature.DataSignature.PocketID),
                                                                         masterToolGetter.GetByPrimaryKey(event314ToolData.MasterToolID),
                                                                         event314ToolData));
                        }
                    }

                    catch (ToolControlValidationException exx)
                    {
                        validationErrors.AddRange(exx.ValidationErrors);
                    }
                }

                // First pass: errors collected from the pocket loop, such as conflicting tag
                // winners, stop processing before any cross-pocket check.
                if (validationErrors.Count > 0)
                {
                    throw new ToolControlValidationException(ConditionLocations.TrainEdcTrayColorTagChanges, validationErrors);
                }

                if (currentChangeList.Count > 0)
                {
                    // Two pockets reporting the same detected tag give one Duplicate error whose
                    // value is the tag in hex. For example, 418 seen in pockets 2 and 5 yields
                    // "1A2". Null tags are excluded, so several empty pockets never clash.
                    validationErrors.AddRange((from td in currentChangeList
                                               where td.TagIs != null
                                               group td by td.TagIs into g
                                               where g.Count() > 1
                                               select new ValidationError(-1, ValidationErrorTypes.Duplicate, FieldTypes.ColorTag,
                                                   g.Key.Value.ToString("X"), null)));

                    if (validationErrors.Count > 0)
                    {
                        throw new ToolControlValidationException(ConditionLocations.TrainEdcTrayColorTagChanges, validationErrors);
                    }

                    // Each non-null detected tag is checked on its value alone, with -1 as the row
                    // index used in every error here.
                    foreach (var tc in currentChangeList.Where(td => td.TagIs != null))
                    {
                        if (!WcfToolValidator.ValidateColorTagValueOnly(tc.TagIs.Value, -1, out ValidationError vex))
                        {
                            validationErrors.Add(vex);
                        }
                    }

                    if (validationErrors.Count > 0)
                    {
                        throw new ToolControlValidationException(ConditionLocations.TrainEdcTrayColorTagChanges, validationErrors);
                    }

                    // Tag swapped to new tool, default calls to TagRemoved, TagAdded to indicate no change
                    //
                    foreach (var add in currentChangeList.Where(td => td.TagAdded || td.TagUpdated).ToList())
                    {
                        // Pairs an entry whose tag appeared with the entry whose old tag equals
                        // it. For example, tag 7 leaves pocket A (TagWas 7) and shows up in pocket
                        // B (TagIs 7). The ToList above fixes the set of entries before any
                        // exchange runs.
                        var dup = currentChangeList.FirstOrDefault(td => td.TagWas == add.TagIs);
                        // But mark as IsTagSwap
                        dup?.ExchangeForTagSwap(add);
                    }

                    // Do not report 'no changes' for training session
                    //
                    changeCandidate = currentChangeList.Where(td => !td.IsNoChanges).ToList();

                    // Check for tags not assigned to current tools
                    //
                    foreach (var ct in changeCandidate)
                    {
                        if (ct.TagIs != null)
                        {
                            // Looks up which tool, if any, already owns the detected tag in the
                            // database.
                            var searchToolId = toolsDb.GetToolIdFromColorTag(ct.TagIs.Value);
                            if (searchToolId != null)
                            {
                                var swapCandidate = toolGetter.GetByPrimaryKey(searchToolId.Value);
                                // An active tool of the same master tool that is in no pocket can
                                // hand its tag over, so the entry is flagged and not reported. A
                                // tool failing any of those three checks makes the tag a Duplicate
                                // error.
                                if (IsValidSwapCandidate(swapCandidate, ct.MasterTool.Id))
                                {
                                    Log.Write($"Tag swap candidate: {swapCandidate.LogInfo()}");
                                    ct.HasSwapCandidate = true;
                                    continue;
                                }

                                // Color Tag for previously existing Tool Id, but on wrong tool type
                                //
                                validationErrors.Add(new ValidationError(-1, ValidationErrorTypes.Duplicate, FieldTypes.ColorTag,
                                    ct.TagIs.Value.ToString("X"), "exists on another tool type"));
                            }
                        }
                    }

                    // Last pass: any tag owned by an unusable tool fails the whole session.
                    if (validationErrors.Count > 0)
                    {
                        throw new ToolControlValidationException(ConditionLocations.TrainEdcTrayColorTagChanges, validationErrors);
                    }
                }

                else
                {
                    // Nothing to validate; the method still completes the scope and returns an
                    // empty list.
                    Log.Write("No color tags detected");
                }

                // Marks the transaction to commit on dispose; this is only reached when no
                // validation pass threw.
                transactionScope.Complete();
            }

            return changeCandidate;
        }

        /// <summary>
        /// True only for a tool that is not deactivated, is not in any pocket, and has the given
        /// master tool ID.
        /// </summary>
        static bool IsValidSwapCandidate(WcfTool swapCandidate, int targetMasterToolId)
        {
            return (!swapCandidate.Deactivated) &&
                    (swapCandidate.PocketID == null) &&
                    (swapCandidate.MasterToolID == targetMasterToolId);
        }

        /// <summary>
        /// Picks one tag code for a pocket from the per-camera detection lists. Each region of the
        /// pocket is looked up in each list by camera region ID. Returns null when no list gives a
        /// clear winner, and throws an OutOfRange validation error when two lists or regions
        /// disagree.
        /// </summary>
        private static int? GetTagCandidateForPocketRegions(List<RegionSignature> pocketRegions, List<TagRegionData>[] tagDetectionData)
        {
            int? bestMatchCode = null;

            foreach (var region in pocketRegions)
            {
                for (var i = 0; i < tagDetectionData.Length; i++)
                {
                    // A new tally is built for each region and list pair, so counts are never
                    // summed across cameras or regions.
                    var tagCandidates = new List<TagCandidate>();
                    var tagRegionData = tagDetectionData[i].FirstOrDefault(dt => dt.CameraRegionId == region.CameraRegionID);
                    if (tagRegionData != null)
                    {
                        // Entries with a zero count are skipped. The first entry seen for a code
                        // is kept in the tally, and later entries with the same code add their
                        // counts to it.
                        foreach (var reportedTag in tagRegionData.TagCandidates.Where(tagData => tagData.Count > 0))
                        {
                            var hasTag = tagCandidates.FirstOrDefault(tc => tc.Code == reportedTag.Code);
                            if (hasTag != null)
                            {
                                hasTag.Count += reportedTag.Count;
                            }

                            else
                            {
                                tagCandidates.Add(reportedTag);
                            }
                        }
                    }

                    // OrderByDescending Count
                    if (tagCandidates.Count > 0)
                    {
                        var dataOrdered = tagCandidates.OrderByDescending(tc => tc.Count).ToList();
                        // The leading count must exceed 50 and be more than twice the runner-up.
                        // For example, 120 against 50 wins; 90 against 50 fails because 90 is not
                        // above 100; a lone 50 fails the first test.
                        if (dataOrdered[0].Count > 50)
                        {
                            if (dataOrdered.Count == 1 || dataOrdered[0].Count > (dataOrdered[1].Count * 2))
                            {
                                // Agreement with an earlier winner is accepted silently. A
                                // different code throws with both codes in hex, such as "1A2 3F".
                                if ((bestMatchCode != null) && (bestMatchCode != dataOrdered[0].Code))
                                {
                                    throw new ToolControlValidationException(ConditionLocations.TrainEdcTrayColorTagChanges,
                                        new List<ValidationError>()
                                        {
                                    new ValidationError(-1, ValidationErrorTypes.OutOfRange, FieldTypes.ColorTag,
                                        $"{bestMatchCode.Value:X} {dataOrdered[0].Code:X}", null)
                                        });
                                }

                                bestMatchCode = dataOrdered[0].Code;
                            }
                        }
                    }
                }
            }

            // Null when no region in any list passed both thresholds.
            return bestMatchCode;
        }
    }
}
