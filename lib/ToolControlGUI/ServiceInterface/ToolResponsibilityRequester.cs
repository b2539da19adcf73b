using System;
using System.Collections.Generic;
using System.Linq;
using ToolControlDatabase.ChangeLogging;
using ToolControlDatabase.Getters;
using ToolControlOperations.EventLog;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlGUI.ServiceInterface
{
    /// <summary>
    /// The event logs of tools the service hands to this device (tool responsibility updates):
    /// each is logged as restocked at its new home.
    /// </summary>
    public static class ToolResponsibilityRequester
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// One event log for each tool of the update, as the tool stands before the move (its old
        /// home and device location, read from the change's database when it is held there), for
        /// the employee and time of the change.
        /// </summary>
        public static List<WcfEventLog> LogChanges(LogInfo logInfo, List<WcfTool> tools, WcfToolResponsibilityUpdate update)
        {
            var getter = logInfo.DbConnection != null ? new WcfToolGetter(logInfo.DbConnection) : null;
            var logs = new List<WcfEventLog>();
            foreach (WcfTool tool in tools.Where(t => t != null && update.ToolIds.Contains(t.ID)))
            {
                WcfTool before = getter?.GetByPrimaryKey(tool.ID) ?? tool;
                var eventInfo = new EventLogInfo { DeviceLocationId = update.NewHomeLocationId };
                WcfEventLog log = EventLog.Create(EventLogTypes.ToolSyncRestocked, eventInfo, logInfo.TimeStamp,
                                                  EventLog.WithDetails($"Tool {tool.ID} {(update.ToDevice ? "to" : "from")} location {update.NewHomeLocationId}",
                                                                       $"home {before.HomeLocationID} -> {update.NewHomeLocationId}"));
                log.EmployeeId = logInfo.EmployeeId >= 0 ? logInfo.EmployeeId : (int?)null;
                log.ToolId = tool.ID;
                log.HomeLocationId = update.NewHomeLocationId;
                logs.Add(log);
            }
            return logs;
        }
    }
}
