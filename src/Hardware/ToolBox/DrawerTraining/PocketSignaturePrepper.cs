/*
 * Prepares the database side of drawer training for tool items. Camera region IDs are first
 * numbered across a list of processed foam items, and each tool item's pocket then gets a fresh
 * blank signature row. A blank signature records, per assigned region, its camera number, its
 * current camera region ID and its silhouette pixel count, with no stored color signatures. The
 * signature is serialized to a string before it is stored.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using ToolControlDatabase;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware.Toolbox.DrawerTraining
{
    public static class PocketSignaturePrepper
    {
        /// <summary>
        /// Numbers regions with one counter across all tool items and cameras, in list order;
        /// regions of non-tool items get -1. Example: tool item A with two regions gets 1 and 2, a
        /// non-tool item gets -1, then tool item B with one region gets 3.
        /// </summary>
        public static void AssignCameraRegionIdNumbers(List<AlignedFoamFileProcessorBGW.ProcessedFoamItem> processedFoamItems)
        {
            int camRegNumIter = 1;
            foreach (AlignedFoamFileProcessorBGW.ProcessedFoamItem foamItem in processedFoamItems)
            {
                if (foamItem.Item.IsToolType())
                {
                    foreach (AssignedSilData assignedRegion in foamItem.AssignedRegions)
                    {
                        assignedRegion.AssignCameraRegionID(camRegNumIter++);
                    }
                }
                else
                {
                    foreach (AssignedSilData assignedRegion in foamItem.AssignedRegions)
                    {
                        assignedRegion.AssignCameraRegionID(-1);
                    }
                }
            }
        }

        /// <summary>
        /// For each tool item, looks up its pocket by drawer and S number and inserts or overwrites
        /// that pocket's signature row with a blank one. The row is typed Tap for new foam file
        /// training and QuickToolBoxUpdate otherwise.
        /// </summary>
        public static void PrepareSignatures(int drawer, bool isNewFoamFileTraining, List<AlignedFoamFileProcessorBGW.ProcessedFoamItem> processedFoamItems, bool preserveExistingSignatures, int deviceLocationId, DbConnection dbConnection)
        {
            // Requesting preserved signatures always throws, before any database work.
            if (preserveExistingSignatures)
            {
                throw new ToolControlException(new ConditionInfo(ConditionCodes.COMING_SOON, ConditionLocations.DrawerTrainingAddStep, "Fast pad special training mode not yet supported"), null);
            }

            PocketSignaturesDb signaturesDb = new PocketSignaturesDb(dbConnection, deviceLocationId);
            WcfPocketGetter pocketGetter = new WcfPocketGetter(dbConnection, null, null);
            foreach (AlignedFoamFileProcessorBGW.ProcessedFoamItem processedFoamItem in processedFoamItems.Where(pfi => pfi.Item.IsToolType()))
            {
                // Get the pocket from the database
                WcfPocket dbPocket = pocketGetter.GetByDrawerAndSNumber(drawer, processedFoamItem.Item.SNumber);
                // A tool item without a pocket stops the loop with an exception; signature rows
                // already written for earlier items stay written.
                if (dbPocket == null)
                {
                    throw new ToolControlException(new ConditionInfo(ConditionCodes.NULL_POINTER, ConditionLocations.DrawerTrainingPrepareSignatures, $"drawer: {drawer} snumber: {processedFoamItem.Item.SNumber}"), null);
                }

                // get row from the database
                WcfPocketSignature dbSignature = signaturesDb.GetByPocketId(dbPocket.ID);
                if (dbSignature == null)
                {
                    // create a new blank one and insert it.
                    dbSignature = CreateNewBlankPocketSignature(dbPocket.ID, processedFoamItem, isNewFoamFileTraining ? PocketTrainingTypes.Tap : PocketTrainingTypes.QuickToolBoxUpdate);
                    signaturesDb.Add(dbSignature);
                }
                else
                {
                    // Over write entirely with blank entry
                    dbSignature = CreateNewBlankPocketSignature(dbPocket.ID, processedFoamItem, isNewFoamFileTraining ? PocketTrainingTypes.Tap : PocketTrainingTypes.QuickToolBoxUpdate);

                    // update the row
                    signaturesDb.Update(dbSignature);
                }
            }
        }

        private static WcfPocketSignature CreateNewBlankPocketSignature(int pocketId, AlignedFoamFileProcessorBGW.ProcessedFoamItem toolItem, PocketTrainingTypes type)
        {
            WcfPocketSignature entry = new WcfPocketSignature();
            entry.TrainingType = type;
            entry.TimeUpdated = DateTime.UtcNow;
            entry.PocketID = pocketId;

            var signature = new PocketSignature();
            // Regions keep the order of AssignedRegions. The camera region IDs stored here are
            // whatever was assigned before this call, e.g. by AssignCameraRegionIdNumbers.
            signature.Regions = new List<RegionSignature>(toolItem.AssignedRegions.Count);
            foreach (AssignedSilData assignedRegion in toolItem.AssignedRegions)
            {
                signature.Regions.Add(new RegionSignature()
                {
                    CameraNumber = assignedRegion.CameraNumber,
                    CameraRegionID = assignedRegion.CameraRegionID,
                    NumPixels = assignedRegion.Silhouette.CountPixels(),
                    StoredSignatures = new List<ColorSignature>()
                });
            }

            entry.Signature = SignatureSerializer.SerializeToString(signature);
            return entry;
        }
    }
}
