using System;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlOperations.EventLog.DbChange
{
    /// <summary>Event logs of tool statuses the device set.</summary>
    public static class ToolStatusLogBuilder
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// A status was added to a tool (time: now when none is given).
        /// </summary>
        /// <param name="employeeId">Who set it; null when the device did.</param>
        /// <param name="drawer">The tool's drawer, if known.</param>
        /// <param name="statusInfo">The status's text, if any.</param>
        public static WcfEventLog Added(int? employeeId, int? drawer, int toolId, int homeLocationId, string statusInfo, int statusId,
            EventLogInfo eventInfo, DateTime? date = null)
        {
            WcfEventLog log = EventLog.Create(EventLogTypes.ToolStatusAdded, eventInfo, date,
                EventLog.WithDetails($"Status {statusId} added to tool {toolId}", statusInfo));
            log.EmployeeId = employeeId;
            log.Drawer = drawer;
            log.ToolId = toolId;
            log.HomeLocationId = homeLocationId;
            log.StatusId = statusId;
            log.AdditionalInformation = statusInfo;
            return log;
        }
    }
}
