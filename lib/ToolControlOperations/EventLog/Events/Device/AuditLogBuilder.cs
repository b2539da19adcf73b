using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlOperations.EventLog.Events.Device
{
    /// <summary>
    /// Event logs of audits: start, end, cancel, the second auditor, and each confirmation or
    /// exception an auditor gives for a drawer or a tool.
    /// </summary>
    public static class AuditLogBuilder
    {
        //---------------------------------------------------------------------------------------------
        public static WcfEventLog Started(EventLogInfo eventInfo)
        {
            return EventLog.Create(EventLogTypes.AuditStarted, eventInfo, null, "Audit started");
        }

        //---------------------------------------------------------------------------------------------
        public static WcfEventLog Completed(EventLogInfo eventInfo)
        {
            return EventLog.Create(EventLogTypes.AuditCompleted, eventInfo, null, "Audit completed");
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The audit ended without completing; the reason is the details.</summary>
        public static WcfEventLog Failed(EventLogInfo eventInfo, string reason)
        {
            WcfEventLog log = EventLog.Create(EventLogTypes.AuditFailed, eventInfo, null, EventLog.WithDetails("Audit failed", reason));
            log.AdditionalInformation = reason;
            return log;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The second auditor scanned their badge.</summary>
        public static WcfEventLog SecondUser(EventLogInfo eventInfo, int employeeId)
        {
            WcfEventLog log = EventLog.Create(EventLogTypes.AuditSecondUser, eventInfo, null, "Audit second auditor");
            log.EmployeeId = employeeId;
            return log;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The auditor confirmed the drawer (none for a locker) for the audit type.</summary>
        public static WcfEventLog DrawerConfirmed(EventLogInfo eventInfo, int? drawer = null, WcfAuditType audit = null)
        {
            return DrawerLog(EventLogTypes.AuditDrawerConfirmed, eventInfo, drawer, audit, "confirmed");
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The auditor took an exception to the drawer (none for a locker) for the audit type.</summary>
        public static WcfEventLog DrawerDeclined(EventLogInfo eventInfo, int? drawer = null, WcfAuditType audit = null)
        {
            return DrawerLog(EventLogTypes.AuditDrawerDeclined, eventInfo, drawer, audit, "exception");
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The auditor confirmed the tool.</summary>
        /// <param name="issuedLocationId">The location the tool is issued from: its home location's parent.</param>
        /// <param name="issuedEmployeeId">Who the tool is issued to, if it is issued.</param>
        /// <param name="issuedToolLocationId">The work location it is issued to.</param>
        /// <param name="lastKnownLocationId">The issued-to location's parent.</param>
        /// <param name="issuedToolGenericId">The generic location it is issued to.</param>
        /// <param name="workOrder">The work order it is issued for.</param>
        public static WcfEventLog ToolConfirmed(EventLogInfo eventInfo, int toolId, int homeLocationId, int issuedLocationId,
            int? issuedEmployeeId, int? issuedToolLocationId, int? lastKnownLocationId, int? issuedToolGenericId, string workOrder,
            int drawer, WcfAuditType audit)
        {
            return ToolLog(EventLogTypes.AuditToolConfirmed, "confirmed", eventInfo, toolId, homeLocationId, issuedLocationId, issuedEmployeeId,
                issuedToolLocationId, lastKnownLocationId, issuedToolGenericId, workOrder, drawer, audit);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The auditor took an exception to the tool (arguments as for <see cref="ToolConfirmed"/>).</summary>
        public static WcfEventLog ToolDeclined(EventLogInfo eventInfo, int toolId, int homeLocationId, int issuedLocationId,
            int? issuedEmployeeId, int? issuedToolLocationId, int? lastKnownLocationId, int? issuedToolGenericId, string workOrder,
            int drawer, WcfAuditType audit)
        {
            return ToolLog(EventLogTypes.AuditToolDeclined, "exception", eventInfo, toolId, homeLocationId, issuedLocationId, issuedEmployeeId,
                issuedToolLocationId, lastKnownLocationId, issuedToolGenericId, workOrder, drawer, audit);
        }

        //---------------------------------------------------------------------------------------------
        private static WcfEventLog DrawerLog(EventLogTypes type, EventLogInfo eventInfo, int? drawer, WcfAuditType audit, string result)
        {
            string what = drawer.HasValue ? $"drawer {drawer.Value}" : "device";
            WcfEventLog log = EventLog.Create(type, eventInfo, null, $"Audit{AuditName(audit)} {what} {result}");
            log.Drawer = drawer;
            log.AuditTypeId = audit?.Id;
            return log;
        }

        //---------------------------------------------------------------------------------------------
        private static WcfEventLog ToolLog(EventLogTypes type, string result, EventLogInfo eventInfo, int toolId, int homeLocationId,
            int issuedLocationId, int? issuedEmployeeId, int? issuedToolLocationId, int? lastKnownLocationId, int? issuedToolGenericId,
            string workOrder, int drawer, WcfAuditType audit)
        {
            WcfEventLog log = EventLog.Create(type, eventInfo, null, $"Audit{AuditName(audit)} tool {toolId} in drawer {drawer} {result}");
            log.ToolId = toolId;
            log.HomeLocationId = homeLocationId;
            log.HomeParentLocationId = issuedLocationId;
            log.IssuedEmployeeId = issuedEmployeeId;
            log.IssuedLocationId = issuedToolLocationId;
            log.LastKnownLocationId = lastKnownLocationId;
            log.IssuedLocationGenericId = issuedToolGenericId;
            log.IssuedWorkOrder = workOrder;
            log.Drawer = drawer;
            log.AuditTypeId = audit?.Id;
            return log;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>" 'name'" for a named audit type, otherwise nothing.</summary>
        private static string AuditName(WcfAuditType audit)
        {
            return string.IsNullOrWhiteSpace(audit?.Name) ? string.Empty : $" '{audit.Name}'";
        }
    }
}
