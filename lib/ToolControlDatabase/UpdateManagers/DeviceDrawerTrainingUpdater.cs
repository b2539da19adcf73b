using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Common;
using ToolControlDatabase.ChangeLogging;
using ToolControlDatabase.DisplayClasses;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;
using ToolControlOperations.FoamFiles;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.UpdateManagers
{
    /// <summary>
    /// Lays out a drawer's pockets after its foam was (re)trained: one pocket per tool item of the
    /// foam, found again by the item's s-number, with the region of the item's silhouette in the
    /// drawer image. It writes the pockets, their regions and any imported signatures, and prepares
    /// the tool changes (in <see cref="ToolUpdatesNeeded"/>) the caller carries out in the same
    /// transaction: matched tools move into their item's pocket, items without a tool get a new
    /// one, and the drawer's other tools lose their pocket (<see cref="OrphanedTools"/>).
    /// </summary>
    public class DeviceDrawerTrainingUpdater
    {
        private readonly List<(FoamFileItem FoamItem, int ToolId)> mFoamItemMatches;
        private readonly List<FoamFileItem> mRemovedFoamItems;
        private readonly int mDrawerNumber;
        private readonly int mDeviceLocationId;
        private readonly IUserDefinedFieldCacheProvider mUdfCache;
        private readonly bool mIsFirstTraining;

        /// <summary>The tool changes to carry out (e.g. with a ToolChangeLocalUpdater): moved, new and orphaned tools.</summary>
        public List<WcfToolChangeUpdate> ToolUpdatesNeeded { get; } = new List<WcfToolChangeUpdate>();
        /// <summary>The drawer's tools that no foam item matched; they no longer have a pocket.</summary>
        public List<WcfTool> OrphanedTools { get; } = new List<WcfTool>();

        //---------------------------------------------------------------------------------------------
        /// <param name="foamItemMatches">The new foam's items, each with the id of the tool that goes in its pocket, or -1 for none.</param>
        /// <param name="removedFoamItems">The old foam's items that are gone.</param>
        /// <param name="drawerNumber">The drawer, 1 based.</param>
        /// <param name="deviceLocationId">The device's location, which the pockets and new tools belong to.</param>
        /// <param name="udfCache">The user-defined fields, for reading the drawer's tools.</param>
        /// <param name="isFirstTraining">
        /// True when the drawer had no complete training: its old pockets are all replaced by new ones.
        /// False keeps the pocket (and id) of each s-number that is still in the foam.
        /// </param>
        public DeviceDrawerTrainingUpdater(List<(FoamFileItem, int)> foamItemMatches, List<FoamFileItem> removedFoamItems, int drawerNumber,
            int deviceLocationId, IUserDefinedFieldCacheProvider udfCache, bool isFirstTraining)
        {
            mFoamItemMatches = foamItemMatches.Select(m => (m.Item1, m.Item2)).ToList();
            mRemovedFoamItems = removedFoamItems;
            mDrawerNumber = drawerNumber;
            mDeviceLocationId = deviceLocationId;
            mUdfCache = udfCache;
            mIsFirstTraining = isFirstTraining;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Writes the drawer's pockets through the log info's connection and records the drawer in
        /// the pending updates (for the employee of the log info), so the service receives the new
        /// layout.
        /// </summary>
        public void ManageUpdate(LogInfo logInfo)
        {
            DbConnection connection = logInfo.DbConnection;
            var pocketGetter = new WcfPocketGetter(connection);
            var roiGetter = new WcfRoiGetter(connection);
            var pocketsDb = new PocketsDb(connection, true);
            var roiDb = new RoiDb(connection, true);
            var signaturesDb = new PocketSignaturesDb(connection, mDeviceLocationId);

            List<WcfPocket> oldPockets = pocketGetter.FilterByDrawerAndDeviceLocation(mDrawerNumber, mDeviceLocationId);
            List<ToolDisplay> toolsInDrawer = new ToolDisplayGetter(connection, mUdfCache).FilterByDrawerNumber(mDrawerNumber);
            Log.Write($"Drawer {mDrawerNumber} training: {mFoamItemMatches.Count} foam items, {mRemovedFoamItems.Count} removed, "
                    + $"{oldPockets.Count} pockets, {toolsInDrawer.Count} tools{(mIsFirstTraining ? ", first training" : "")}");

            if (mIsFirstTraining)
            {
                oldPockets.ForEach(pocketsDb.Delete);
                oldPockets.Clear();
            }

            var keptPocketIds = new HashSet<int>();
            var placedToolIds = new HashSet<int>();
            foreach ((FoamFileItem foamItem, int toolId) in mFoamItemMatches.Where(m => m.FoamItem.IsToolType()))
            {
                WcfPocket pocket = oldPockets.FirstOrDefault(p => p.FoamFileSNumber == foamItem.SNumber && !keptPocketIds.Contains(p.ID));
                if (pocket == null)
                {
                    pocket = new WcfPocket
                    {
                        ID = pocketGetter.GetNextAvailableLocalId(),
                        ROIID = roiGetter.GetNextAvailableLocalId(),
                        LocationID = mDeviceLocationId,
                        Drawer = mDrawerNumber,
                        FoamFileSNumber = foamItem.SNumber,
                    };
                }
                keptPocketIds.Add(pocket.ID);

                WcfRoi roi = GetRoi(foamItem);
                roi.ID = pocket.ROIID;
                roiDb.Add(roi);

                pocket.FoamFilePartNumber = foamItem.PartNumber;
                if (foamItem.ImportedTolerance.HasValue)
                {
                    pocket.Tolerance = foamItem.ImportedTolerance;
                }

                WcfTool tool = toolId == -1 ? null : toolsInDrawer.FirstOrDefault(td => td.Id == toolId)?.ToolInfo ?? new WcfToolGetter(connection).GetByPrimaryKey(toolId);
                if (tool != null)
                {
                    pocket.MasterToolID = tool.MasterToolID;
                    tool.PocketID = pocket.ID;
                    placedToolIds.Add(tool.ID);
                    ToolUpdatesNeeded.Add(new WcfToolChangeUpdate(tool.ID, tool));
                }
                else
                {
                    AddNewTool(connection, pocket, foamItem);
                }

                pocketsDb.Add(pocket);

                if (foamItem.ImportedSignature != null)
                {
                    foamItem.ImportedSignature.PocketID = pocket.ID;
                    signaturesDb.Add(foamItem.ImportedSignature);
                }
            }

            foreach (WcfPocket oldPocket in oldPockets.Where(p => !keptPocketIds.Contains(p.ID)))
            {
                pocketsDb.Delete(oldPocket);
            }

            foreach (ToolDisplay orphan in toolsInDrawer.Where(td => td.ToolInfo.PocketID != null && !placedToolIds.Contains(td.Id)))
            {
                orphan.ToolInfo.PocketID = null;
                OrphanedTools.Add(orphan.ToolInfo);
                ToolUpdatesNeeded.Add(new WcfToolChangeUpdate(orphan.ToolInfo.ID, orphan.ToolInfo));
            }

            DeviceDbSql.QueuePendingUpdate(connection, PendingUpdateTypes.DeviceDrawer, mDrawerNumber, mDeviceLocationId, logInfo.EmployeeId);
            Log.Write($"Drawer {mDrawerNumber} training: {keptPocketIds.Count} pockets, {ToolUpdatesNeeded.Count} tool changes, {OrphanedTools.Count} orphaned tools");
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Prepares a new tool for the pocket: the tool data imported with the foam item, else an
        /// empty tool, of the part number of the item (DefaultTools); the tool updater makes the
        /// part number and master tool from the item when there are none yet, and the pocket's
        /// master tool stays -1 until the pocket is written again.
        /// </summary>
        private void AddNewTool(DbConnection connection, WcfPocket pocket, FoamFileItem foamItem)
        {
            int defaultToolId = -1;
            int masterToolId = -1;
            using (DbCommand command = DeviceDbSql.Command(connection, "SELECT ID, MasterIdDefault FROM DefaultTools WHERE PartNumber = @partNumber ORDER BY ID LIMIT 1",
                ("@partNumber", SqlDbType.NVarChar, foamItem.PartNumber)))
            using (DbDataReader reader = command.ExecuteReader())
            {
                if (reader.Read())
                {
                    defaultToolId = DeviceDbSql.GetInt(reader, "ID");
                    masterToolId = DeviceDbSql.GetNullableInt(reader, "MasterIdDefault") ?? -1;
                }
            }
            pocket.MasterToolID = masterToolId;

            WcfTool tool = foamItem.ImportedToolData ?? new WcfTool(-1);
            tool.PocketID = pocket.ID;
            tool.MasterToolID = masterToolId;
            tool.DefaultToolID = defaultToolId;
            tool.DeviceLocationID = mDeviceLocationId;
            tool.HomeLocationID = mDeviceLocationId;
            var masterInfo = new WcfNewToolMasterInfo(defaultToolId, foamItem.PartNumber,
                string.IsNullOrWhiteSpace(foamItem.Description) ? foamItem.PartNumber : foamItem.Description, masterToolId, IssueBehavior.Individual, null);
            ToolUpdatesNeeded.Add(new WcfToolChangeUpdate(-1, tool, null, null, null, masterInfo));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The rectangle of the item's silhouette in the drawer image: foam points times the silhouette's pixels per point.</summary>
        private static WcfRoi GetRoi(FoamFileItem foamItem)
        {
            SilData sil = foamItem.Silhouette;
            double scale = sil.PixelsPerPoint;
            return new WcfRoi
            {
                X = (int)Math.Round(sil.Ulc.X * scale),
                Y = (int)Math.Round(sil.Ulc.Y * scale),
                Width = (int)Math.Round(sil.Width * scale),
                Height = (int)Math.Round(sil.Height * scale),
            };
        }
    }
}
