using System.Collections.Generic;
using System.Linq;
using ToolControlSystem.Enums;

namespace ToolControlGUI.Tools.ToolStatus
{
    /// <summary>
    /// Who may give and clear which statuses: statuses the program manages itself (issued, needs
    /// verification, battery, ...) are never given or cleared by hand; any user with permissions
    /// may give the others; clearing them takes the Administrator or Maintenance permission.
    /// </summary>
    internal static class ToolStatusRules
    {
        /// <summary>The statuses the program sets and clears itself.</summary>
        private static readonly HashSet<int> SystemManagedStatuses = new HashSet<int>(new[]
        {
            ToolStatuses.InService, ToolStatuses.Issued, ToolStatuses.IssuedPassedDueTime, ToolStatuses.Incorrect,
            ToolStatuses.NeedsConfirm, ToolStatuses.NeedsConfirmVerify, ToolStatuses.CommunicationError, ToolStatuses.Offline,
            ToolStatuses.ONLINE, ToolStatuses.LOW_BATTERY, ToolStatuses.CRITICAL_BATTERY, ToolStatuses.MaintenanceOverdue,
            ToolStatuses.MaintenanceWarning, ToolStatuses.ToolboxOpenReadyToScan, ToolStatuses.ToolboxUnlocked, ToolStatuses.ToolboxUnsecured
        }.Select(s => (int)s));

        //---------------------------------------------------------------------------------------------
        /// <summary>Whether a user can give (and clear) the status by hand.</summary>
        public static bool IsGivenByHand(int statusId)
        {
            return !SystemManagedStatuses.Contains(statusId);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Whether the permissions (indexed by <see cref="Permissions"/>) allow clearing statuses.</summary>
        public static bool MayClear(IReadOnlyList<bool> permissions)
        {
            return Has(permissions, Permissions.Administrator) || Has(permissions, Permissions.Maintenance);
        }

        //---------------------------------------------------------------------------------------------
        private static bool Has(IReadOnlyList<bool> permissions, Permissions permission)
        {
            int index = (int)permission;
            return permissions != null && index < permissions.Count && permissions[index];
        }
    }
}
