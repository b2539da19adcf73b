/*
 * Compares foam file items, keeping only tool-type items, either against an older foam item list
 * or against the pocket rows stored for a drawer. Each comparison works on a copy of the old side
 * and removes an entry once it is claimed, so whatever is left over is the removed or unmatched
 * set. The grouped comparison pairs items by part number and the flat one by the items' IsMatch
 * test. The pocket check matches by S number and then part number, logging and returning false at
 * the first disagreement.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Common;
using ToolControlDatabase.Getters;
using ToolControlOperations.FoamFiles;
using ToolControlSystem;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware.Toolbox.DrawerTraining
{
    public static class FoamComparer
    {
        /// <summary>
        /// Output of CompareFoamItemListsToolTypes; AddedItems and SameItems are always created
        /// there, while RemovedItems is null when no old list was given.
        /// </summary>
        public class FoamCompareResults
        {
            public List<FoamFileItem> AddedItems = null;
            public List<FoamFileItem> SameItems = null;
            public List<FoamFileItem> RemovedItems = null;

            public string LogInfo()
            {
                // Null lists are logged as a count of 0, e.g. RemovedItems after a comparison with
                // no old list.
                return $"{nameof(FoamCompareResults)}: {AddedItems?.Count ?? 0} {nameof(AddedItems)}, {SameItems?.Count ?? 0} {nameof(SameItems)}, {RemovedItems?.Count ?? 0} {nameof(RemovedItems)}";
            }
        }

        /// <summary>
        /// One part number's new tool items beside the old tool items with the same part number;
        /// OldFoamItems is an empty list, not null, when nothing matches.
        /// </summary>
        public class FoamCompareGroup
        {
            public string PartNumber = null;
            public FoamObjectTypes FoamItemType = FoamObjectTypes.None;
            public List<FoamFileItem> OldFoamItems = null;
            public List<FoamFileItem> NewFoamItems = null;
        }

        public class FoamCompareResultsGrouped
        {
            public List<FoamCompareGroup> GroupedToolItems = null;
            public List<FoamFileItem> RemovedItems = null;
        }


        // Matches items by part numbers
        public static FoamCompareResultsGrouped CompareFoamItemsGrouped(List<FoamFileItem> newFoamItems, List<FoamFileItem> oldFoamItems)
        {
            // Working copy of the old tool items. Each group below takes and removes its part
            // number's items, so old items whose part number never appears among the new items
            // remain as RemovedItems. It stays null when oldFoamItems is null.
            List<FoamFileItem> currentRemovedItems = oldFoamItems?.Where(ofi => ofi.IsToolType()).ToList();
            List<FoamCompareGroup> groupedCompareResults = new List<FoamCompareGroup>();
            // Example: new items with part numbers A, A, B and old items A, C give group A (two
            // new, one old) and group B (one new, none old), and the C item is returned as
            // removed.
            foreach (IGrouping<string, FoamFileItem> newFoamGroup in newFoamItems.Where(fi => fi.IsToolType()).GroupBy(fi => fi.PartNumber))
            {
                FoamCompareGroup compareResults = new FoamCompareGroup()
                {
                    NewFoamItems = newFoamGroup.ToList(),
                    PartNumber = newFoamGroup.Key,
                };
                if (currentRemovedItems != null)
                {
                    compareResults.OldFoamItems = currentRemovedItems.Where(fi => (fi.PartNumber == newFoamGroup.Key))
                                                                     .ToList();
                    currentRemovedItems.RemoveAll(fi => (fi.PartNumber == newFoamGroup.Key));
                }
                else
                {
                    compareResults.OldFoamItems = new List<FoamFileItem>();
                }

                groupedCompareResults.Add(compareResults);
            }

            return new FoamCompareResultsGrouped()
            {
                GroupedToolItems = groupedCompareResults,
                RemovedItems = currentRemovedItems
            };
        }


        /// <summary>
        /// Pairs each new tool item with the first still-unclaimed old tool item for which
        /// newItem.IsMatch is true, and removes that old item so it cannot match twice. Example:
        /// two matching new items against one old item give one SameItems entry and one AddedItems
        /// entry.
        /// </summary>
        public static FoamCompareResults CompareFoamItemListsToolTypes(List<FoamFileItem> newFoamItems, List<FoamFileItem> oldFoamItems)
        {
            FoamCompareResults results = new FoamCompareResults();
            results.AddedItems = new List<FoamFileItem>();
            results.SameItems = new List<FoamFileItem>();

            // With no old list, every new tool item counts as added.
            if (oldFoamItems == null)
            {
                results.RemovedItems = null;
                results.AddedItems = newFoamItems.Where(fi => fi.IsToolType()).ToList();
                return results;
            }

            List<FoamFileItem> newItemsToCheck = newFoamItems.Where(fi => fi.IsToolType()).ToList();
            List<FoamFileItem> currentRemovedItems = oldFoamItems.Where(fi => fi.IsToolType()).ToList();
            foreach (FoamFileItem newItem in newItemsToCheck)
            {
                FoamFileItem matchInOld = currentRemovedItems.FirstOrDefault(old => newItem.IsMatch(old));
                if (matchInOld != null)
                {
                    results.SameItems.Add(newItem);
                    currentRemovedItems.Remove(matchInOld);
                }
                else
                {
                    results.AddedItems.Add(newItem);
                }
            }

            results.RemovedItems = currentRemovedItems;

            return results;
        }

        /// <summary>
        /// Requires a one-to-one match between the drawer's database pockets and the foam tool
        /// items: each foam item needs a pocket with its S number and the same part number. Matched
        /// pockets are removed, so two foam items sharing an S number need two such pockets.
        /// </summary>
        public static bool CompareFoamItemListToDrawerPockets(List<FoamFileItem> foamItems, int drawerNumber, int deviceLocationId, DbConnection dbConnection)
        {
            List<FoamFileItem> newItemsToCheck = foamItems.Where(fi => fi.IsToolType()).ToList();
            List<WcfPocket> epListCopy = (new WcfPocketGetter(dbConnection, null, null)).FilterByDrawerAndDeviceLocation(drawerNumber, deviceLocationId);
            foreach (FoamFileItem foamItem in newItemsToCheck)
            {
                WcfPocket matchingDbPocket = epListCopy.FirstOrDefault(old => (old.FoamFileSNumber == foamItem.SNumber));

                if (matchingDbPocket != null)
                {
                    // check part number
                    if (matchingDbPocket.FoamFilePartNumber != foamItem.PartNumber)
                    {
                        Log.Write(Log.Type.ERROR, $"Database foam file part number {matchingDbPocket.FoamFilePartNumber} does not match foam item:\n {foamItem.LogInfo()}");
                        return false;
                    }

                    epListCopy.Remove(matchingDbPocket);
                }
                else
                {
                    Log.Write(Log.Type.ERROR, $"There was no matching database pocket for foam item:\n {foamItem.LogInfo()}");
                    return false;
                }
            }

            // Reached only when every foam item matched; a remaining pocket has no foam item,
            // which also fails.
            if (epListCopy.Count > 0)
            {
                Log.Write(Log.Type.ERROR, "Database pockets did not have match in provided foam items: \n " + string.Join("\n", epListCopy.Select(ep => ep.LogInfo())));
                return false;
            }

            Log.Write("Database pockets matched provided foam items");
            return true;
        }
    }
}
