using System;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlOperations.EventLog.Events.Device
{
    /// <summary>
    /// Event logs of a user confirming which tool is in a pocket, or that tools issued to
    /// someone else are being returned; each names the tool and whom and where it was issued to.
    /// </summary>
    public static class ToolConfirmationLogBuilder
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The user confirmed the tool detected in a pocket; its issue (if any) is cleared.
        /// </summary>
        /// <param name="setForToolDetectedUser">Who the tool was issued to, if it was issued.</param>
        /// <param name="issuedToolLocationId">The work location it was issued to.</param>
        /// <param name="issuedToolGenericId">The generic location it was issued to.</param>
        /// <param name="workOrder">The work order it was issued for.</param>
        public static WcfEventLog ToolInfoConfirmAccepted(EventLogInfo eventInfo, DateTime date, int? setForToolDetectedUser, int toolId,
            int homeLocationId, int? drawerID, int? issuedToolLocationId, int? issuedToolGenericId, string workOrder)
        {
            return ToolLog(EventLogTypes.ToolConfirmationToolInfoConfirmAccepted, eventInfo, date, $"Tool {toolId} confirmed in its pocket",
                setForToolDetectedUser, toolId, homeLocationId, drawerID, issuedToolLocationId, issuedToolGenericId, workOrder);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The user confirmed returning a tool issued to another employee.</summary>
        /// <param name="employeeId">Who the tool was issued to.</param>
        /// <param name="lastUserStationId">The work location it was issued to.</param>
        /// <param name="genericId">The generic location it was issued to.</param>
        /// <param name="workOrder">The work order it was issued for.</param>
        public static WcfEventLog ReturnOthersToolConfirmed(EventLogInfo eventInfo, DateTime date, int employeeId, int toolId,
            int homeLocationId, int? drawer, int? lastUserStationId, int? genericId, string workOrder)
        {
            return ToolLog(EventLogTypes.ToolConfirmationReturnOthersToolConfirmed, eventInfo, date,
                $"Return of tool {toolId} issued to employee {employeeId} confirmed",
                employeeId, toolId, homeLocationId, drawer, lastUserStationId, genericId, workOrder);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The user declined the verification a returned tool needs; the tool stays waiting for it.</summary>
        /// <param name="date">When; now when null.</param>
        /// <param name="issuedEmployeeId">Who the tool was issued to, if it was issued.</param>
        public static WcfEventLog ReturnVerificationDeclined(EventLogInfo eventInfo, DateTime? date, int? issuedEmployeeId, int toolId,
            int homeLocationId, int? drawer)
        {
            return ToolLog(EventLogTypes.ToolConfirmationReturnVerificationDeclined, eventInfo, date ?? DateTime.UtcNow,
                $"Return verification of tool {toolId} declined", issuedEmployeeId, toolId, homeLocationId, drawer, null, null, null);
        }

        //---------------------------------------------------------------------------------------------
        private static WcfEventLog ToolLog(EventLogTypes type, EventLogInfo eventInfo, DateTime date, string description, int? issuedEmployeeId,
            int toolId, int homeLocationId, int? drawer, int? issuedLocationId, int? issuedGenericId, string workOrder)
        {
            WcfEventLog log = EventLog.Create(type, eventInfo, date, description);
            log.IssuedEmployeeId = issuedEmployeeId;
            log.ToolId = toolId;
            log.HomeLocationId = homeLocationId;
            log.Drawer = drawer;
            log.IssuedLocationId = issuedLocationId;
            log.IssuedLocationGenericId = issuedGenericId;
            log.IssuedWorkOrder = workOrder;
            return log;
        }
    }
}
