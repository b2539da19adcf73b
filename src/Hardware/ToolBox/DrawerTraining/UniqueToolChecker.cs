using System;
using System.Collections.Generic;
using System.Linq;
using ToolControlSystem.Wcf;
using ToolControlOperations.FoamFiles;
using ToolControlDatabase.Getters;
using System.Data.Common;
using ToolControlDatabase.DisplayClasses;
using ToolControlSystem.Interfaces;
using static ToolControlDevice.Hardware.Toolbox.DrawerTraining.FoamComparer;
using System.Windows;

namespace ToolControlDevice.Hardware.Toolbox.DrawerTraining
{
    /// <summary>
    /// Groups drawer pockets by shared tool, matches old and new foam items to pocket records, and
    /// finds pocket groups that need specific tools assigned.
    /// </summary>
    public class UniqueToolChecker
    {
        /// <summary>
        /// Creates sets of pockets that should be the same tool
        /// </summary>
        public static List<List<WcfPocket>> GetPocketTrainingDataGroups(List<WcfPocket> currentPocketsForDrawer)
        {
            // Every pocket taken from the working list ends up in exactly one group, so the groups
            // never overlap and the loop ends once the list is empty.
            List<WcfPocket> workingCurrentPocketsForDrawer = currentPocketsForDrawer.ToList(); //Copy this list so we can be destructive on it in our evaluation
            List<List<WcfPocket>> response = new List<List<WcfPocket>>();

            var ofg = workingCurrentPocketsForDrawer.FirstOrDefault();

            while (ofg is not null)
            {
                var currentSet = new List<WcfPocket>();
                currentSet.Add(ofg);
                workingCurrentPocketsForDrawer.Remove(ofg);

                // Grows the set to a closure: pockets with the same foam part number, then pockets
                // sharing any master tool ID, then their part numbers again. Recursion stops
                // because matches are removed from the working list and are never found twice.
                void EvaluatePocket(string foamFilePartNumber)
                {
                    var foundMatches = GetMatchingPockets(foamFilePartNumber);
                    currentSet.AddRange(foundMatches);

                    var foundMatchingTools = GetMatchingMasterTools(currentSet);
                    if (foundMatchingTools.Count > 0)
                    {
                        currentSet.AddRange(foundMatchingTools);

                        var newPartNumbersToMatch = foundMatchingTools.Select(m => m.FoamFilePartNumber).Distinct().ToList();
                        foreach (var next in newPartNumbersToMatch)
                        {
                            EvaluatePocket(next);
                        }
                    }
                }

                EvaluatePocket(ofg.FoamFilePartNumber);
                response.Add(currentSet);


                ofg = workingCurrentPocketsForDrawer.FirstOrDefault();
            }

            List<WcfPocket> GetMatchingPockets(string foamFilePartNumber)
            {
                // Part numbers compare case-insensitively under the current culture, so "ab1" and
                // "AB1" land in one group.
                var returnVal = workingCurrentPocketsForDrawer.Where(cp => foamFilePartNumber.Equals(cp.FoamFilePartNumber, StringComparison.CurrentCultureIgnoreCase)).ToList();
                returnVal.ForEach(m => workingCurrentPocketsForDrawer.Remove(m));
                return returnVal;
            }

            // Searches master tool IDs across the whole set so far, not just the newest matches,
            // which lets later part numbers pull in pockets linked by earlier tools.
            List<WcfPocket> GetMatchingMasterTools(List<WcfPocket> pocketListToMatch)
            {
                List<int> masterToolIds = pocketListToMatch.Select(p => p.MasterToolID).Distinct().ToList();
                var returnVal = workingCurrentPocketsForDrawer.Where(p => masterToolIds.Contains(p.MasterToolID)).ToList();
                returnVal.ForEach(m => workingCurrentPocketsForDrawer.Remove(m));

                return returnVal;
            }

            return response;
        }





        /// <summary>
        /// Returns pocket record ID -1 for a new foam item that has no old pocket.
        /// </summary>
        public static (List<(FoamFileItem foamItem, int pocketRecordId)> baseMatches, List<FoamFileItem> unmatchedItems) ToolChangeMatchWithUniques(List<ToolDisplay> oldToolDisplays, FoamCompareResultsGrouped foamChangesGrouped)
        {
            var baseMatches = new List<(FoamFileItem foamItem, int pocketRecordId)>(); //all foam items with associated pocket ids for that drawer 
            var unmatchedItems = new List<FoamFileItem>(); //leftovers

            foreach (var group in foamChangesGrouped.GroupedToolItems)
            {
                if (group.OldFoamItems.Count > 0)
                {
                    if (group.NewFoamItems.Count == 0)
                    {
                        unmatchedItems.AddRange(group.OldFoamItems);
                        continue;
                    }

                    // SNumber matches come first, so a tool that stays in its slot keeps its own
                    // pocket record before any leftover slots are handed out.
                    foreach (var oldFoamItem in group.OldFoamItems.ToList()) //Iterate over a copy, because we will be removing items as we go
                    {
                        //This loop actually does the tool matching by SNumber
                        var possible = group.NewFoamItems.FirstOrDefault(nfi => nfi.SNumber == oldFoamItem.SNumber);
                        if (possible is not null)
                        {
                            group.NewFoamItems.Remove(possible);
                            group.OldFoamItems.Remove(oldFoamItem);
                            var toolDisplay = oldToolDisplays.FirstOrDefault(t => t.PocketInfo?.FoamFileSNumber == oldFoamItem.SNumber);
                            baseMatches.Add((possible, toolDisplay?.Id ?? -1)); //The last case is a new tool without a pocket record
                        }
                    }

                    //This is filling in for cases where there is not an exact SNumber match, but we had to replace a tool with another tool in a different slot
                    foreach (var newFoamItem in group.NewFoamItems)
                    {
                        // Old items are handed out in list order, one to each remaining new item.
                        // An old item whose pocket passes to a new item is still reported as
                        // unmatched.
                        var existingMatch = group.OldFoamItems.FirstOrDefault();
                        if (existingMatch is not null)
                        {
                            group.OldFoamItems.Remove(existingMatch);
                            unmatchedItems.Add(existingMatch);
                            var toolDisplay = oldToolDisplays.FirstOrDefault(t => t.PocketInfo?.FoamFileSNumber == existingMatch.SNumber);
                            baseMatches.Add((newFoamItem, toolDisplay?.Id ?? -1)); //Old foam item here, because we have replaces that slot going forward
                        }
                        else
                        {
                            baseMatches.Add((newFoamItem, -1));//The last case is a new tool without a pocket record
                        }
                    }

                    //Add the Remaining Old Foam items to the unmatched
                    unmatchedItems.AddRange(group.OldFoamItems);
                    continue;
                }

                //No else here, because we just don't have old FoamItems for these
                foreach (var newFoamItem in group.NewFoamItems)
                {
                    baseMatches.Add((newFoamItem, -1));//The last case is a new tool without a pocket record
                }
            }

            if (foamChangesGrouped.RemovedItems is not null)
            {
                unmatchedItems.AddRange(foamChangesGrouped.RemovedItems); //Add manual removals
            }

            return (baseMatches, unmatchedItems);
        }


        public class UniqueToolCheckerOptions
        {
            public bool CustomerId { get; }
            public bool SerialNumber { get; }
            public bool UserDefined01 { get; }
            public bool UserDefined02 { get; }
            public UniqueToolCheckerOptions(bool checkCustomerId = true, bool checkSerialNumber = true, bool checkUserDefined01 = true, bool checkUserDefined02 = true)
            {
                CustomerId = checkCustomerId;
                SerialNumber = checkSerialNumber;
                UserDefined01 = checkUserDefined01;
                UserDefined02 = checkUserDefined02;
            }

        }


        /// <summary>
        /// Returns the pocket groups where the user has to pick which specific tool goes in which
        /// pocket.
        /// </summary>
        public static List<PickUniqueToolPocketTrainingVM.DrawerTrainingUniqueToolPocketIdGroupData> GetDrawerTrainingUniqueToolPocketIdGroupData(
            DbConnection dbConnection, int drawerNumber, int deviceLocationId, IUserDefinedFieldCacheProvider udfCache, UniqueToolCheckerOptions options)
        {
            var returnVal = new List<PickUniqueToolPocketTrainingVM.DrawerTrainingUniqueToolPocketIdGroupData>();

            //Here we gather all the pockets for this drawer from the current drawer configuration
            var pocketGetter = new WcfPocketGetter(dbConnection, null, null);
            var currentPocketsForDrawer = pocketGetter.FilterByDrawerAndDeviceLocation(drawerNumber, deviceLocationId);

            //This algorithm will find groups of pockets that contain the same tool, that we need to evaluate further (Uniqueness exists)
            var pocketGroups = GetPocketTrainingDataGroups(currentPocketsForDrawer);

            var tdGetter = new ToolDisplayGetter(dbConnection, udfCache); //Use this to determine if our tools are different

            foreach(var pocketGroup in pocketGroups)
            {
                var distinctMids = pocketGroup.Select(pg=>pg.MasterToolID).Distinct().ToList();


                //Find a set of new display tools where the pocket in the same drawer
                List<ToolDisplay> toolDisplays = new List<ToolControlDatabase.DisplayClasses.ToolDisplay>();
                foreach(var mid in distinctMids)
                {
                    // Keeps tools that are unplaced or already in this drawer and are not kit
                    // children, so they can be assigned here.
                    toolDisplays.AddRange(tdGetter.FilterByMasterToolIdAndLocationId(mid, deviceLocationId, false).Where(td => (td.PocketInfo == null || td.PocketInfo.Drawer == drawerNumber) && td.KitParent == null));

                }

                //If a tool set already has a display tool for every pocket, and the tools are distinct or individually identified, then we don't need to evaluate it more
                if (toolDisplays.Count == pocketGroup.Count)
                {
                    // One pocket with one tool has nothing to tell apart.
                    if (toolDisplays.Count == 1)
                    {
                        continue;
                    }
                    else if (toolDisplays.All(tc => tc.ToolInfo.ColorTag.HasValue) && distinctMids.Count == 1) //If we have distinct color tags on all the pockets, we support multiple of the same tool on the same PM in the same drawer
                    { 
                        continue;
                    }
                }

                // More than one master tool always needs resolving. A single master tool only does
                // when the tool set says it does.
                if (distinctMids.Count > 1 || ToolDisplay.SetNeedsUniqueResolution(toolDisplays))
                {
                    returnVal.Add(new PickUniqueToolPocketTrainingVM.DrawerTrainingUniqueToolPocketIdGroupData { 
                        Pockets = pocketGroup.OrderBy(pg => pg.ID).ToList(),
                        ToolCandidates = toolDisplays.OrderBy(tc => tc.PocketInfo?.ID ?? int.MaxValue).ToList(),
                    });
                }
            }
            return returnVal;
        }
    }
}
