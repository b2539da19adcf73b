/*
 * Builds main-menu entries for device setup. The date/time and time-sync entries run their action
 * directly. The service diagnostics and forced hardware reinitialization entries are wrapped in
 * MenuItemWrappedAccess, so they open only through the alternate-login flow with the
 * ServiceConnection permission.
 */
using Common;
using System.Diagnostics;
using ToolControlGUI.HardwareInterfaces;
using ToolControlGUI.Shared;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace ToolControlDevice.OverlayControls
{
    public static class MainMenuItemFactory
    {
        public static MainMenuItem CreateDateTimeItem(bool bypassPermissionCheck = false)
        {
            // Opens the Windows Date and Time control panel (timedate.cpl); the caller may skip
            // the permission check.
            return new MainMenuItem(GUIStrings.DateTime, Permissions.DateTimeSetup, () => OperatingSystemProcessHelper.LaunchProcessInBringToTopMode(new ProcessStartInfo("timedate.cpl"), ConditionLocations.AdminEditOKDateTime), ConditionLocations.AdminEditOKDateTime, bypassPermissionCheck: bypassPermissionCheck);
        }

        public static MainMenuItem CreateTimeSyncItem(IDeviceInfo info, string serverName)
        {
            // Passes no permission and always sets bypassPermissionCheck.
            return new MainMenuItem($"{GUIStrings.TimeSyncButton} ({GUIStrings.Elevated})", () => ServiceInterface.TimeSyncer.ConfigureNtpServerClientWithPrompt(info, serverName), ConditionLocations.MainMenuItemFactoryCreateTimeSyncItem, bypassPermissionCheck: true);
        }

        public static MenuItemWrappedAccess CreateServiceDiagnosticsWrappedAccessMenuItem(IDeviceInfo info)
        {
            // The wrapped-access callback is handed on to the diagnostics overlay rather than
            // called here, so the elevated session lasts until that overlay invokes it.
            return new MenuItemWrappedAccess($"{GUIStrings.ServiceConnection}: {GUIStrings.Diagnostics}", info, Permissions.ServiceConnection, ConditionLocations.EditOKServiceDiag, cb =>
                new ToolControlGUI.Diagnostics.ServiceConnectDiagnosticsVM(
                    info, () => new ToolControlDevice.ITNetworking.NetworkSetupMenuVM(info).Launch(), null, cb).Launch());
        }

        public static MainMenuItem CreateForceReinitItem(IDeviceInfo info)
        {
            return new MenuItemWrappedAccess(GUIStrings.ForceHardwareReinitialize, info, Permissions.ServiceConnection, ConditionLocations.PortableMainMenuVMForceHardwareReinitializeCommandExecute, cb =>
            {
                info.SaveEventLogToDatabase(ToolControlOperations.EventLog.Events.Device.DiagnosticsLogBuilder.HardwareReinitForced(info.EventInfo));
                info.HardwareLayer?.Reinitialize();
                // Calls back right after requesting the reinitialize, so the elevated session is
                // cleaned up as soon as the reinit has been started.
                cb?.Invoke(null);
            });
        }
    }
}
