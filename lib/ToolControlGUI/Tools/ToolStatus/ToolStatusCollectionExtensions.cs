using System;
using System.Collections.Generic;
using System.Linq;
using ToolControlSystem.DisplayClasses;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlGUI.Tools.ToolStatus
{
    /// <summary>Changes to a collection of statuses that belongs to no tool line (e.g. the statuses chosen for a bag).</summary>
    public static class ToolStatusCollectionExtensions
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Adds an active status of that type, given now by the employee, unless the collection
        /// shows it already; the callback hears of the new status (and later of its clearing).
        /// </summary>
        /// <param name="statuses">The collection.</param>
        /// <param name="statusType">The status.</param>
        /// <param name="toolId">The tool the status is for (-1 for none yet).</param>
        /// <param name="statusTypes">Every status type (a type not among them is named after the value).</param>
        /// <param name="changedCallback">Hears of the status's changes.</param>
        /// <param name="employee">Who gives the status, or null.</param>
        public static void ActivateStatus(this ICollection<ToolStatusDisplay> statuses, ToolStatuses statusType, int toolId,
            IEnumerable<WcfStatusType> statusTypes, Action<ToolStatusDisplay> changedCallback, WcfEmployee employee)
        {
            if (statuses.Any(s => s.IsActive && s.ToolStatus.StatusID == (int)statusType))
            {
                return;
            }
            var status = new WcfToolStatus
            {
                ToolID = toolId,
                StatusID = (int)statusType,
                EmployeeID = employee?.Id,
                DateApplied = DateTime.UtcNow
            };
            WcfStatusType type = statusTypes?.FirstOrDefault(t => t.Id == (int)statusType)
                ?? new WcfStatusType { Id = (int)statusType, Name = statusType.ToString() };
            var display = new ToolStatusDisplay(status, type, employee, changedCallback);
            statuses.Add(display);
            changedCallback?.Invoke(display);
        }
    }
}
