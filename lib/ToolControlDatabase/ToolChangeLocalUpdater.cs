using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Common;
using Microsoft.Practices.Composite.Events;
using ToolControlDatabase.ChangeLogging;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;
using ToolControlGUI;
using ToolControlGUI.Tools;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase
{
    /// <summary>
    /// Applies tool changes made at the device to the local database and queues them for the
    /// service: new tools (with their part number), tool records, pockets, issues and returns,
    /// status changes, maintenance records, kit members and event logs. A status update with
    /// ForceHistoryRecord ends the status; otherwise it sets it (a status is held once). The
    /// events telling the program which tools changed are fired after the changes are stored.
    /// </summary>
    public class ToolChangeLocalUpdater
    {
        private readonly List<WcfToolChangeUpdate> mUpdates;
        private readonly int mDeviceLocationId;
        private readonly List<int> mChangedToolIds = new List<int>();
        private readonly List<int> mMaintenanceChangedToolIds = new List<int>();

        //---------------------------------------------------------------------------------------------
        /// <param name="updates">The changes, applied in order.</param>
        /// <param name="eventInfo">The device's event context; its device location is where the changes are queued from.</param>
        /// <param name="udfCache">The user-defined fields.</param>
        public ToolChangeLocalUpdater(List<WcfToolChangeUpdate> updates, EventLogInfo eventInfo, IUserDefinedFieldCacheProvider udfCache)
            : this(updates, eventInfo?.DeviceLocationId ?? -1, udfCache)
        {
        }

        //---------------------------------------------------------------------------------------------
        /// <param name="updates">The changes, applied in order.</param>
        /// <param name="deviceLocationId">The device location the changes are queued from.</param>
        /// <param name="udfCache">The user-defined fields (tool changes carry the values themselves).</param>
        public ToolChangeLocalUpdater(List<WcfToolChangeUpdate> updates, int deviceLocationId, IUserDefinedFieldCacheProvider udfCache)
        {
            mUpdates = updates ?? new List<WcfToolChangeUpdate>();
            mDeviceLocationId = deviceLocationId;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Applies the changes on the log info's connection (the caller's, in the caller's
        /// transaction if it has one), by its employee at its time. Fires no events: the caller
        /// calls <see cref="FireEventsPostScope"/> once its transaction is committed.
        /// </summary>
        public void Execute(LogInfo logInfo)
        {
            SqlErrorCatcher.SqlToToolControlWrapper(() => Apply(logInfo.DbConnection, logInfo.EmployeeId, logInfo.TimeStamp), ConditionLocations.UpdateDatabase);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Applies the changes by the employee (-1 for the device itself) on a connection of its own,
        /// all or none, then fires the events. With <paramref name="postUpdateChildTools"/> the kit
        /// members of the changed tools are reported as changed too.
        /// </summary>
        public void Execute(int employeeId, IEventAggregator eventManager, DbConnectionStringBuilder connectionString, bool postUpdateChildTools = false)
        {
            SqlErrorCatcher.SqlToToolControlWrapper(() =>
            {
                using (DbConnection connection = DalFactory.GetDbConnection(connectionString))
                {
                    connection.Open();
                    using (DbTransaction transaction = connection.BeginTransaction())
                    {
                        Apply(connection, employeeId, DateTime.UtcNow);
                        transaction.Commit();
                    }
                    if (postUpdateChildTools)
                    {
                        AddKitMembers(connection);
                    }
                }
            }, ConditionLocations.UpdateDatabase);
            FireEventsPostScope(eventManager);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Tells the program which tools changed (and whose maintenance changed).</summary>
        public void FireEventsPostScope(IEventAggregator eventManager)
        {
            if (eventManager == null)
            {
                return;
            }
            if (mChangedToolIds.Count > 0)
            {
                eventManager.GetEvent<ToolUpdateEvent>().Publish(mChangedToolIds.Distinct().ToList());
            }
            foreach (int toolId in mMaintenanceChangedToolIds.Distinct())
            {
                eventManager.GetEvent<ToolMaintenanceUpdateEvent>().Publish(toolId);
            }
        }

        //---------------------------------------------------------------------------------------------
        private void Apply(DbConnection connection, int employeeId, DateTime time)
        {
            var tools = new ToolsDb(connection, false);
            var pending = new PendingUpdateDb(connection);
            foreach (WcfToolChangeUpdate update in mUpdates)
            {
                int toolId = update.Id > 0 ? update.Id : update.Tool?.ID ?? -1;
                var changes = new List<PendingUpdateTypes>();

                WcfTool stored = toolId > 0 ? new WcfToolGetter(connection).GetByPrimaryKey(toolId) : null;
                if (stored == null && update.Tool != null)
                {
                    toolId = AddTool(connection, tools, update, pending, time);
                    changes.Add(PendingUpdateTypes.ToolUpdate);
                }
                else if (stored == null)
                {
                    Log.Write(Log.Type.Warning, $"Tool change for unknown tool {update.Id} skipped");
                    continue;
                }
                else if (update.Tool != null)
                {
                    update.Tool.ID = toolId;
                    changes.AddRange(UpdateTool(tools, stored, update.Tool));
                }

                if (update.NewPocketId.HasValue)
                {
                    int? pocketId = update.NewPocketId.Value < 0 ? (int?)null : update.NewPocketId.Value;
                    if (SetPocket(connection, tools, toolId, pocketId))
                    {
                        changes.Add(PendingUpdateTypes.PocketIdUpdate);
                    }
                }

                // The service connection sends the issued tool for ToolMaintenanceUpdate and the
                // maintenance rows for ToolNonMaintenanceUpdate (as DbSyncerRestore queues them).
                if (update.IssuedToolChange != null && ApplyIssue(connection, toolId, update.IssuedToolChange, employeeId, time))
                {
                    changes.Add(PendingUpdateTypes.ToolMaintenanceUpdate);
                }

                if (ApplyStatuses(connection, toolId, employeeId, update.ToolStatusChanges, time))
                {
                    changes.Add(PendingUpdateTypes.StatusUpdate);
                }

                if (update.ToolMaintenanceChanges?.Length > 0)
                {
                    var maintenanceDb = new ToolMaintenanceDb(connection);
                    foreach (WcfToolMaintenance maintenance in update.ToolMaintenanceChanges)
                    {
                        maintenance.ToolId = toolId;
                        maintenanceDb.Add(maintenance);
                    }
                    changes.Add(PendingUpdateTypes.ToolNonMaintenanceUpdate);
                    mMaintenanceChangedToolIds.Add(toolId);
                }

                if (update.KitTools != null)
                {
                    var kitDb = new ToolsParentChildDb(connection);
                    kitDb.ReplaceForParent(toolId, update.KitTools);
                    kitDb.RefreshAllTopParentIds();
                    changes.Add(PendingUpdateTypes.KitToolUpdate);
                }

                if (update.IncludedEventLogs?.Length > 0)
                {
                    new EventLogDb(connection, false).AddEventLogs(update.IncludedEventLogs);
                }

                update.Id = toolId;
                foreach (PendingUpdateTypes change in changes.Distinct())
                {
                    pending.UpdateForDevice(new WcfPendingUpdate
                    {
                        UpdateType = change,
                        UpdateId = toolId,
                        ToolId = toolId,
                        LocationId = mDeviceLocationId,
                        TimeUpdated = time,
                    });
                }
                if (changes.Count > 0 || update.IncludedEventLogs?.Length > 0)
                {
                    mChangedToolIds.Add(toolId);
                }
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Stores a new tool, with a new part number when its master info names none; returns its ID.</summary>
        private int AddTool(DbConnection connection, ToolsDb tools, WcfToolChangeUpdate update, PendingUpdateDb pending, DateTime time)
        {
            WcfTool tool = update.Tool;
            WcfNewToolMasterInfo masterInfo = update.NewToolMasterInfo;
            if (masterInfo != null)
            {
                (tool.MasterToolID, tool.DefaultToolID) = GetOrAddPartNumber(connection, masterInfo, pending, mDeviceLocationId, time);
            }
            tool.ID = 0;
            tools.Add(tool);
            if (tool.PocketID.HasValue)
            {
                tools.ClearPocketOfOtherTools(tool.ID, tool.PocketID.Value);
            }
            Log.Write("Tool added at the device: " + tool.LogInfo());
            return tool.ID;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The master tool and default tool of the part number: the ones named when they exist,
        /// else a default tool of the same part number and issue behavior, else new local ones
        /// (the new default tool is queued for the service).
        /// </summary>
        private static (int MasterToolId, int DefaultToolId) GetOrAddPartNumber(DbConnection connection, WcfNewToolMasterInfo info, PendingUpdateDb pending, int deviceLocationId, DateTime time)
        {
            var defaultGetter = new WcfDefaultToolGetter(connection);
            WcfDefaultTool defaultTool = info.DefaultToolId > 0 ? defaultGetter.GetByPrimaryKey(info.DefaultToolId) : null;
            defaultTool = defaultTool ?? defaultGetter.FilterByPartNumberAndIssueBehavior(info.PartNumber, info.IssueBehavior).FirstOrDefault();

            int masterToolId = info.MasterToolId;
            bool masterExists = masterToolId > 0 && DeviceDbSql.Scalar(connection, "SELECT 1 FROM MasterTools WHERE ID = @id", ("@id", SqlDbType.Int, masterToolId)) != null;
            if (!masterExists)
            {
                if (defaultTool != null)
                {
                    return (defaultTool.MasterIdDefault, defaultTool.Id);
                }
                masterToolId = DeviceDbSql.NextLocalId(connection, "MasterTools");
                DeviceDbSql.Execute(connection,
                    "INSERT INTO MasterTools (ID, PartNumber, Description, IssueBehavior, IssueUnit) VALUES (@id, @partNumber, @description, @issueBehavior, @issueUnit)",
                    ("@id", SqlDbType.Int, masterToolId), ("@partNumber", SqlDbType.NVarChar, info.PartNumber),
                    ("@description", SqlDbType.NVarChar, info.Description), ("@issueBehavior", SqlDbType.Int, (int)info.IssueBehavior),
                    ("@issueUnit", SqlDbType.Int, info.IssueUnit));
            }
            if (defaultTool == null)
            {
                int defaultToolId = DeviceDbSql.NextLocalId(connection, "DefaultTools");
                DeviceDbSql.Execute(connection,
                    "INSERT INTO DefaultTools (ID, PartNumber, Description, MasterIdDefault, IssueBehavior) VALUES (@id, @partNumber, @description, @masterId, @issueBehavior)",
                    ("@id", SqlDbType.Int, defaultToolId), ("@partNumber", SqlDbType.NVarChar, info.PartNumber),
                    ("@description", SqlDbType.NVarChar, info.Description), ("@masterId", SqlDbType.Int, masterToolId),
                    ("@issueBehavior", SqlDbType.Int, (int)info.IssueBehavior));
                pending.UpdateForDevice(new WcfPendingUpdate
                {
                    UpdateType = PendingUpdateTypes.DefaultToolUpdate,
                    UpdateId = defaultToolId,
                    ToolId = defaultToolId,
                    LocationId = deviceLocationId,
                    TimeUpdated = time,
                });
                return (masterToolId, defaultToolId);
            }
            return (masterToolId, defaultTool.Id);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Writes the tool record when it differs from the stored one; returns what changed, for the service.</summary>
        private static List<PendingUpdateTypes> UpdateTool(ToolsDb tools, WcfTool stored, WcfTool tool)
        {
            var changes = new List<PendingUpdateTypes>();
            if (tool.PocketID != stored.PocketID)
            {
                changes.Add(PendingUpdateTypes.PocketIdUpdate);
            }
            if (tool.Quantity != stored.Quantity)
            {
                changes.Add(PendingUpdateTypes.QuantityUpdate);
            }
            if (tool.MasterToolID != stored.MasterToolID || tool.DefaultToolID != stored.DefaultToolID || tool.HomeLocationID != stored.HomeLocationID
                || tool.DeviceLocationID != stored.DeviceLocationID || tool.SerialNumber != stored.SerialNumber || tool.CustomerID != stored.CustomerID
                || tool.User01 != stored.User01 || tool.User02 != stored.User02 || tool.MinimumQuantity != stored.MinimumQuantity
                || tool.ColorTag != stored.ColorTag || tool.Tag != stored.Tag || tool.Deactivated != stored.Deactivated)
            {
                changes.Add(PendingUpdateTypes.ToolUpdate);
            }
            if (changes.Count > 0)
            {
                tools.Update(tool);
                if (tool.PocketID.HasValue && tool.PocketID != stored.PocketID)
                {
                    tools.ClearPocketOfOtherTools(tool.ID, tool.PocketID.Value);
                }
                Log.Write("Tool changed at the device: " + tool.LogInfo());
            }
            return changes;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Moves the tool into the pocket (out of any for null); false when it is there already.</summary>
        private static bool SetPocket(DbConnection connection, ToolsDb tools, int toolId, int? pocketId)
        {
            object current = DeviceDbSql.Scalar(connection, "SELECT PocketID FROM Tools WHERE ID = @id", ("@id", SqlDbType.Int, toolId));
            int? currentPocket = current == null ? (int?)null : Convert.ToInt32(current);
            if (currentPocket == pocketId)
            {
                return false;
            }
            DeviceDbSql.Execute(connection, "UPDATE Tools SET PocketID = @pocketId WHERE ID = @id", ("@pocketId", SqlDbType.Int, pocketId), ("@id", SqlDbType.Int, toolId));
            if (pocketId.HasValue)
            {
                tools.ClearPocketOfOtherTools(toolId, pocketId.Value);
            }
            return true;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Returns, then issues, the quantities of the change; false when nothing changed.</summary>
        private static bool ApplyIssue(DbConnection connection, int toolId, WcfIssuedToolChange change, int employeeId, DateTime time)
        {
            var issuedDb = new IssuedToolDb(connection);
            bool changed = false;
            if (change.QuantityToReturn > 0)
            {
                changed = issuedDb.Return(toolId, change.QuantityToReturn) > 0;
            }
            if (change.QuantityToIssue > 0)
            {
                issuedDb.Add(new WcfIssuedTool
                {
                    ToolId = toolId,
                    // An issue that names no employee (an RFID scan) goes to the one the change is made by.
                    EmployeeId = change.EmployeeId > 0 ? change.EmployeeId : employeeId,
                    LocationId = change.LocationId,
                    LoggingToolId = toolId,
                    Quantity = change.QuantityToIssue,
                    DateIssued = time,
                });
                changed = true;
            }
            return changed;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Sets or ends each status; false when no status changed.</summary>
        private static bool ApplyStatuses(DbConnection connection, int toolId, int employeeId, WcfToolStatusUpdate[] statusUpdates, DateTime time)
        {
            if (statusUpdates == null)
            {
                return false;
            }
            var statusDb = new ToolStatusDb(connection);
            bool changed = false;
            foreach (WcfToolStatusUpdate statusUpdate in statusUpdates.Where(s => s?.ToolStatus != null))
            {
                WcfToolStatus status = statusUpdate.ToolStatus;
                if (statusUpdate.ForceHistoryRecord)
                {
                    changed |= statusDb.Clear(toolId, status.StatusID);
                }
                else
                {
                    changed |= statusDb.Set(new WcfToolStatus
                    {
                        ToolID = toolId,
                        StatusID = status.StatusID,
                        EmployeeID = status.EmployeeID ?? statusUpdate.EmployeeId ?? (employeeId > 0 ? employeeId : (int?)null),
                        DateApplied = status.DateApplied == default(DateTime) ? time : status.DateApplied,
                        Info = status.Info,
                    });
                }
            }
            return changed;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Adds the kit members (all levels) of the changed tools to the changed tools.</summary>
        private void AddKitMembers(DbConnection connection)
        {
            var getter = new WcfToolsParentChildGetter(connection);
            var toVisit = new Queue<int>(mChangedToolIds.Distinct());
            var seen = new HashSet<int>(mChangedToolIds);
            while (toVisit.Count > 0)
            {
                foreach (WcfToolsParentChild member in getter.FilterByParentId(toVisit.Dequeue()))
                {
                    int childId = member.ChildId ?? member.Id;
                    if (seen.Add(childId))
                    {
                        mChangedToolIds.Add(childId);
                        toVisit.Enqueue(childId);
                    }
                }
            }
        }
    }
}
