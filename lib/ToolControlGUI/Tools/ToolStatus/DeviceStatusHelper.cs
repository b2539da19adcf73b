using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Common;
using ToolControlDatabase;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;
using ToolControlOperations.EventLog.DbChange;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlGUI.Tools.ToolStatus
{
    /// <summary>
    /// The statuses of a device, held as statuses of the tool that stands for the device (its
    /// ToolId): setting and ending them in the device's database, with, on request, an event log
    /// of the added status and a pending update that sends the tool's statuses to the service.
    /// Each change publishes <see cref="ToolUpdateEvent"/> for the device's tool.
    /// </summary>
    public static class DeviceStatusHelper
    {
        /// <summary>Statuses that do not count as an alert on the device.</summary>
        private static readonly ToolStatuses[] NonAlertStatuses = { ToolStatuses.InService, ToolStatuses.Issued, ToolStatuses.ONLINE };

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Gives the device's tool the status (<paramref name="isActive"/>) or ends it. Nothing
        /// happens when the tool is already in that state. A change is logged as an event log when
        /// <paramref name="addEventLog"/> (added statuses) and queued for the service when
        /// <paramref name="updateServer"/>. Returns whether the status changed.
        /// </summary>
        public static bool UpdateDeviceStatusState(bool isActive, ToolStatuses status, IDisplayManagerInfo info, int toolId,
                                                   bool addEventLog = false, bool updateServer = false)
        {
            bool changed;
            using (DbConnection connection = DalFactory.GetDbConnection(info.DbConnectionString))
            {
                connection.Open();
                changed = SetOrClear(connection, info, toolId, status, isActive, addEventLog, updateServer);
            }
            if (changed)
            {
                Log.Write($"Device status {status} {(isActive ? "set" : "cleared")} on tool {toolId}");
                info.EventManager.GetEvent<ToolUpdateEvent>().Publish(new List<int> { toolId });
            }
            return changed;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Whether the device's tool holds the status.</summary>
        public static bool HasStatus(IDisplayManagerInfo info, int toolId, ToolStatuses status)
        {
            using (DbConnection connection = DalFactory.GetDbConnection(info.DbConnectionString))
            {
                connection.Open();
                return new WcfToolStatusGetter(connection).FilterByToolId(toolId).Any(s => s.StatusID == (int)status);
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Whether the device's tool holds any status other than being in service, issued or online.</summary>
        public static bool IsDeviceStatusAlerted(IDisplayManagerInfo info, int toolId)
        {
            using (DbConnection connection = DalFactory.GetDbConnection(info.DbConnectionString))
            {
                connection.Open();
                return new WcfToolStatusGetter(connection).FilterByToolId(toolId)
                                                          .Any(s => !NonAlertStatuses.Contains((ToolStatuses)s.StatusID));
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Ends the statuses <paramref name="statusesToRemove"/> and sets
        /// <paramref name="statusesToAdd"/> (either may be null) on the device's tool in one go,
        /// logging the added ones and queuing the change for the service. Nothing without a tool.
        /// </summary>
        public static void Change(IDisplayManagerInfo info, int locationId, int? toolId, List<ToolStatuses> statusesToRemove,
                                  List<ToolStatuses> statusesToAdd = null)
        {
            if (toolId == null)
            {
                Log.Write(Log.Type.Warning, $"No device tool at location {locationId}: statuses not changed");
                return;
            }
            bool changed = false;
            using (DbConnection connection = DalFactory.GetDbConnection(info.DbConnectionString))
            {
                connection.Open();
                foreach (ToolStatuses status in statusesToRemove ?? new List<ToolStatuses>())
                {
                    changed |= SetOrClear(connection, info, toolId.Value, status, false, true, true);
                }
                foreach (ToolStatuses status in statusesToAdd ?? new List<ToolStatuses>())
                {
                    changed |= SetOrClear(connection, info, toolId.Value, status, true, true, true);
                }
            }
            if (changed)
            {
                Log.Write($"Device statuses of tool {toolId} at location {locationId}: ended " +
                          $"{string.Join(",", statusesToRemove ?? new List<ToolStatuses>())}, set {string.Join(",", statusesToAdd ?? new List<ToolStatuses>())}");
                info.EventManager.GetEvent<ToolUpdateEvent>().Publish(new List<int> { toolId.Value });
            }
        }

        //---------------------------------------------------------------------------------------------
        private static bool SetOrClear(DbConnection connection, IDisplayManagerInfo info, int toolId, ToolStatuses status, bool isActive,
                                       bool addEventLog, bool updateServer)
        {
            var statusDb = new ToolStatusDb(connection);
            int? employeeId = info.IsEmployeeLoggedIn ? info.CurrentEmployee?.Id : null;
            DateTime now = DateTime.UtcNow;
            bool changed = isActive
                ? statusDb.Set(new WcfToolStatus { ToolID = toolId, StatusID = (int)status, EmployeeID = employeeId, DateApplied = now })
                : statusDb.Clear(toolId, (int)status);
            if (!changed)
            {
                return false;
            }
            if (addEventLog && isActive && info.EventInfo != null)
            {
                int homeLocationId = new WcfToolGetter(connection).GetByPrimaryKey(toolId)?.HomeLocationID ?? info.EventInfo.DeviceLocationId;
                new EventLogDb(connection, false).AddEventLogs(new[]
                {
                    ToolStatusLogBuilder.Added(employeeId, null, toolId, homeLocationId, null, (int)status, info.EventInfo, now)
                });
            }
            if (updateServer)
            {
                new PendingUpdateDb(connection).UpdateForDevice(new WcfPendingUpdate
                {
                    UpdateType = PendingUpdateTypes.StatusUpdate,
                    ToolId = toolId,
                    LocationId = info.EventInfo?.DeviceLocationId ?? 0,
                    TimeUpdated = now
                });
            }
            return true;
        }
    }
}
