using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Common;
using ToolControlDatabase.ChangeLogging;
using ToolControlDatabase.Getters;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Update
{
    /// <summary>
    /// Moves the device's tools and drawer pockets between local ids (below 100000) and the ids a
    /// service hands out (100000 and up): builds what is sent to the service, and re-keys the local
    /// rows to the ids the service answers with, together with every row that refers to them.
    /// Works on the caller's connection (in the caller's transaction scope) and never closes it.
    /// </summary>
    public class DeviceToolSyncDb
    {
        /// <summary>The first id of the service's range; ids below it were made on the device.</summary>
        private const int FIRST_SERVICE_ID = 100000;

        private readonly DbConnection mConnection;
        private readonly int mEmployeeId;

        //---------------------------------------------------------------------------------------------
        /// <param name="connection">An open connection of the caller.</param>
        /// <param name="employeeId">The employee the sync is done for; the event logs of a tool sync are saved in that name (-1: the device).</param>
        /// <param name="udfCache">The user-defined fields of the site.</param>
        public DeviceToolSyncDb(DbConnection connection, int employeeId, IUserDefinedFieldCacheProvider udfCache)
        {
            mConnection = connection;
            mEmployeeId = employeeId;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// One drawer of the device as the service is sent it: each pocket with its ROI (under their
        /// current ids, which are also the local ids), and the pallet relations of those pockets.
        /// </summary>
        public WcfDeviceDrawerSyncInfo GetDrawerSyncInfoForService(int drawerNumber, int deviceLocationId)
        {
            var roiGetter = new WcfRoiGetter(mConnection);
            var palletGetter = new WcfPalletGetter(mConnection);
            var syncInfo = new WcfDeviceDrawerSyncInfo
            {
                PocketInfo = new List<WcfPocketSyncData>(),
                PalletInfo = new List<WcfPallet>()
            };

            foreach (WcfPocket pocket in new WcfPocketGetter(mConnection).FilterByDrawerAndDeviceLocation(drawerNumber, deviceLocationId))
            {
                syncInfo.PocketInfo.Add(new WcfPocketSyncData
                {
                    LocalPocketID = pocket.ID,
                    Pocket = pocket,
                    LocalRoiID = pocket.ROIID,
                    Roi = roiGetter.GetByPocketId(pocket.ID)
                });
                syncInfo.PalletInfo.AddRange(palletGetter.FilterByPalletPocketId(pocket.ID));
            }

            return syncInfo;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Re-keys each pocket and ROI of the service's answer to a drawer sync (see <see cref="RemapPocket"/>).</summary>
        public void RemapDevicePockets(WcfDeviceDrawerSyncInfo syncData)
        {
            foreach (WcfPocketSyncData pocket in syncData?.PocketInfo ?? new List<WcfPocketSyncData>())
            {
                RemapPocket(pocket);
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Moves the ROI stored under LocalRoiID to Roi.ID and the pocket stored under LocalPocketID
        /// to Pocket.ID, with the pockets, tools, pallets and pocket signatures that refer to them.
        /// The new ids must be free.
        /// </summary>
        public void RemapPocket(WcfPocketSyncData pocketSyncData)
        {
            int newRoiId = pocketSyncData.Roi?.ID ?? pocketSyncData.LocalRoiID;
            if (newRoiId != pocketSyncData.LocalRoiID)
            {
                Log.Write($"Remapping ROI {pocketSyncData.LocalRoiID} to {newRoiId}");
                Rekey(pocketSyncData.LocalRoiID, newRoiId, "ROIs.ID", "Pockets.ROIID");
            }

            int newPocketId = pocketSyncData.Pocket.ID;
            if (newPocketId != pocketSyncData.LocalPocketID)
            {
                Log.Write($"Remapping pocket {pocketSyncData.LocalPocketID} to {newPocketId}");
                Rekey(pocketSyncData.LocalPocketID, newPocketId, "Pockets.ID", "Tools.PocketID", "Pallets.PalletPocketID", "Pallets.ToolPocketID",
                    "PocketSignatures.PocketID");
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The tools made on the device (ids below 100000, not deactivated) as the service is sent
        /// them, each with its statuses, maintenances and kit members.
        /// </summary>
        public List<WcfToolUpdate> GetToolSyncInfoForService()
        {
            var toolGetter = new WcfToolGetter(mConnection);
            var statusGetter = new WcfToolStatusGetter(mConnection);
            var maintenanceGetter = new WcfToolMaintenanceGetter(mConnection);
            var kitGetter = new WcfToolsParentChildGetter(mConnection);

            return GetToolIds("Deactivated = 0 AND ID < @firstServiceId")
                .Select(id => new WcfToolUpdate
                {
                    ToolID = id,
                    Tool = toolGetter.GetByPrimaryKey(id),
                    ToolStatuses = statusGetter.FilterByToolId(id).ToArray(),
                    ToolMaintenances = maintenanceGetter.FilterByToolId(id).ToArray(),
                    KitTools = kitGetter.FilterByParentId(id).ToArray()
                })
                .ToList();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The tools that carry an id of the service's range, each with a free local id to move to:
        /// ToolID is the current id, Tool.ID the new one. Nothing is changed here.
        /// </summary>
        public List<WcfToolUpdate> GetDownShiftSyncInfoForDevice()
        {
            var toolGetter = new WcfToolGetter(mConnection);
            int nextLocalId = GetToolIds("ID < @firstServiceId").DefaultIfEmpty(0).Max() + 1;

            var downShifts = new List<WcfToolUpdate>();
            foreach (int id in GetToolIds("ID >= @firstServiceId"))
            {
                WcfTool tool = toolGetter.GetByPrimaryKey(id);
                tool.ID = nextLocalId++;
                downShifts.Add(new WcfToolUpdate { ToolID = id, Tool = tool });
            }
            return downShifts;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Moves the tool stored under toolPackage.ToolID to toolPackage.Tool.ID, with its tags,
        /// issues, statuses, maintenances, kit relations, the devices it stands for and its queued
        /// updates. When the new id is taken, <paramref name="replaceExisting"/> removes the tool
        /// stored there first; otherwise that is an error.
        /// </summary>
        public void RemapTool(WcfToolUpdate toolPackage, bool replaceExisting)
        {
            int oldId = toolPackage.ToolID;
            int newId = toolPackage.Tool.ID;
            if (oldId == newId)
                return;

            if (GetToolIds("ID = @id", ("@id", newId)).Any())
            {
                if (!replaceExisting)
                    throw new InvalidOperationException($"Cannot remap tool {oldId} to {newId}: a tool is stored under {newId}");

                Log.Write(Log.Type.Warning, $"Removing tool {newId} to make room for tool {oldId}");
                foreach (string column in new[] { "Tags.ToolID", "IssuedTools.ToolID", "ToolStatus.ToolID", "ToolMaintenance.ToolID",
                                                   "ToolsParentChild.ParentID", "ToolsParentChild.ChildID", "Tools.ID" })
                {
                    string[] parts = column.Split('.');
                    Execute($"DELETE FROM {parts[0]} WHERE {parts[1]} = @id", ("@id", newId));
                }
            }

            Log.Write($"Remapping tool {oldId} to {newId}");
            Rekey(oldId, newId, "Tools.ID", "Tags.ToolID", "IssuedTools.ToolID", "IssuedTools.LoggingToolID", "ToolStatus.ToolID",
                "ToolMaintenance.ToolID", "ToolsParentChild.ParentID", "ToolsParentChild.ChildID", "ToolsParentChild.TopParentID", "Devices.ToolID");
            Execute("UPDATE PendingUpdates SET ToolID = @newId WHERE ToolID = @oldId AND UpdateType <> @drawerSync",
                ("@newId", newId), ("@oldId", oldId), ("@drawerSync", (int)ToolControlSystem.Enums.PendingUpdateTypes.DeviceDrawer));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Takes the service's answer to a tool sync: each tool moves from its local id (ToolID) to
        /// the service's (Tool.ID) and gets the fields the service stored (for example a tag it
        /// cleared as a duplicate); the event logs of the sync are then saved.
        /// </summary>
        public void RemapDeviceTools(List<WcfToolUpdate> serviceToolUpdates, List<WcfEventLog> syncEventLogs)
        {
            var toolsDb = new ToolsDb(mConnection, logChanges: false);
            foreach (WcfToolUpdate update in serviceToolUpdates ?? new List<WcfToolUpdate>())
            {
                if (update?.Tool == null)
                    continue;
                RemapTool(update, false);
                toolsDb.Update(update.Tool);
            }

            if (syncEventLogs != null && syncEventLogs.Count > 0)
            {
                new EventLogGuiUpdater(syncEventLogs).ManageUpdate(new LogInfo(mConnection, mEmployeeId, DateTime.UtcNow), null);
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Points every listed column ("Table.Column") holding oldId at newId.</summary>
        private void Rekey(int oldId, int newId, params string[] columns)
        {
            foreach (string column in columns)
            {
                string[] parts = column.Split('.');
                Execute($"UPDATE {parts[0]} SET {parts[1]} = @newId WHERE {parts[1]} = @oldId", ("@newId", newId), ("@oldId", oldId));
            }
        }

        //---------------------------------------------------------------------------------------------
        private List<int> GetToolIds(string where, params (string Name, int Value)[] parameters)
        {
            var ids = new List<int>();
            using (DbCommand command = DeviceDbSql.Command(mConnection, $"SELECT ID FROM Tools WHERE {where} ORDER BY ID"))
            {
                DeviceDbSql.Add(command, "@firstServiceId", SqlDbType.Int, FIRST_SERVICE_ID);
                foreach ((string name, int value) in parameters)
                    DeviceDbSql.Add(command, name, SqlDbType.Int, value);
                using (DbDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                        ids.Add(Convert.ToInt32(reader.GetValue(0)));
                }
            }
            return ids;
        }

        //---------------------------------------------------------------------------------------------
        private void Execute(string sql, params (string Name, int Value)[] parameters)
        {
            using (DbCommand command = DeviceDbSql.Command(mConnection, sql))
            {
                foreach ((string name, int value) in parameters)
                    DeviceDbSql.Add(command, name, SqlDbType.Int, value);
                command.ExecuteNonQuery();
            }
        }
    }
}
