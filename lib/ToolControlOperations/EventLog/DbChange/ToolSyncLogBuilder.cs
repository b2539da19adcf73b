using System;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlOperations.EventLog.DbChange
{
    /// <summary>Event logs of tool data the device changed while syncing its tools with the service.</summary>
    public static class ToolSyncLogBuilder
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The service refused a tool's value (tag, color tag, customer id) because another tool
        /// already has it, so the device cleared it on its tool. Logged at the tool's device
        /// location, outside any session.
        /// </summary>
        /// <param name="isInPocket">True when the tool has a pocket in the device.</param>
        /// <param name="uniqueOwnerId">The tool that holds the value, if the service named it.</param>
        /// <param name="clearedFieldName">The name of the cleared field.</param>
        /// <param name="violationValue">The value that was cleared.</param>
        public static WcfEventLog InfoClearedDueToConflict(DateTime date, int deviceLocationId, int homeLocationId, bool isInPocket, int toolId,
            int? uniqueOwnerId, string clearedFieldName, string violationValue)
        {
            string owner = uniqueOwnerId.HasValue ? $"tool {uniqueOwnerId.Value}" : "another tool";
            WcfEventLog log = EventLog.Create(EventLogTypes.ToolSyncInfoClearedDueToConflict, deviceLocationId, date,
                $"{clearedFieldName} '{EventLog.ValueText(violationValue)}' cleared from {(isInPocket ? "pocketed " : string.Empty)}tool {toolId}, already used by {owner}");
            log.ToolId = toolId;
            log.HomeLocationId = homeLocationId;
            log.RelatedToolId = uniqueOwnerId;
            log.AdditionalInformation = clearedFieldName;
            log.OldValue = violationValue;
            return log;
        }
    }
}
