using System.Collections.Generic;
using Common;
using ToolControlDatabase;
using ToolControlGUI.Employees;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlGUI.Tools
{
    /// <summary>
    /// Saves tool changes made on a display: into the display's database, by the employee using
    /// the display, from where they are queued for the service (also for tools another location
    /// manages). The program is told which tools changed once they are saved.
    /// </summary>
    public static class ToolChangeUpdaterFactory
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>Saves one tool change (see the class).</summary>
        /// <param name="toolDeviceLocationId">The location that holds the tool.</param>
        /// <param name="deviceLocationId">The display's device location.</param>
        public static void ExecuteUpdater(IDisplayManagerInfo info, WcfToolChangeUpdate update, int toolDeviceLocationId, int deviceLocationId)
        {
            ExecuteUpdater(info, new List<WcfToolChangeUpdate> { update }, toolDeviceLocationId, deviceLocationId);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Saves the tool changes, all or none (see the class).</summary>
        /// <param name="toolDeviceLocationId">The location that holds the tools.</param>
        /// <param name="deviceLocationId">The display's device location.</param>
        public static void ExecuteUpdater(IDisplayManagerInfo info, List<WcfToolChangeUpdate> updates, int toolDeviceLocationId, int deviceLocationId)
        {
            if (updates == null || updates.Count == 0)
            {
                return;
            }
            if (info?.DbConnectionString == null)
            {
                throw new ToolControlException(new ConditionInfo(ConditionCodes.DbFileDoesNotExist, ConditionLocations.UpdateDatabase,
                    "No database to save tool changes"));
            }
            if (toolDeviceLocationId != deviceLocationId)
            {
                Log.Write($"Saving changes of {updates.Count} tools held at location {toolDeviceLocationId}; queued for the service from {deviceLocationId}");
            }
            int employeeId = info.CurrentEmployee?.Id ?? EmployeeDefaults.EmployeeLocked.Id;
            new ToolChangeLocalUpdater(updates, deviceLocationId, info.UserDefinedFieldCache)
                .Execute(employeeId, info.EventManager, info.DbConnectionString);
        }
    }
}
