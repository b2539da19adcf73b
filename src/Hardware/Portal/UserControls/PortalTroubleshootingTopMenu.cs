/*
 * Builds two overlay menus for a portal device, each filling mMenuOptionsCollection in its
 * constructor with items that check a permission before running a launch delegate. The
 * troubleshooting menu offers RFID diagnostics, badge scanner setup and service diagnostics, plus
 * a forced reinitialize only while no employee is logged in. The system changes menu offers the
 * service connection editor and the dashboard editor, and the dashboard editor also requires an
 * admin login check before it opens.
 */
using ToolControlDevice.Hardware.Portal.Diagnostics;
using ToolControlGUI;
using ToolControlGUI.ServiceInterface;
using ToolControlGUI.Shared;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedEnums;
using ToolControlSystem.LocalizedText;

namespace ToolControlDevice.Hardware.Portal.UserControls
{
    public class PortalTroubleshootingMenuVM : ToolControlDevice.OverlayControls.AbstractDeviceMenuVM
    {
        private readonly PortalHardware mHardware;

        public PortalTroubleshootingMenuVM(IDeviceInfo info, PortalHardware portalHardware)
            : base(info, GUIStrings.Troubleshooting)
        {
            mHardware = portalHardware;

            // Each item pairs a permission and a condition location with a delegate that receives
            // the item's callback cb and launches the overlay.
            mMenuOptionsCollection.Add(new ToolControlDevice.OverlayControls.MenuItemWrappedAccess(GUIStrings.Diagnostics, info,
                Permissions.RfidTagDiagnostics, ConditionLocations.PortalDiagnosticsMenu,
                (cb) => new PortalDiagnosticsVM(info, mHardware, cb).Launch()));

            mMenuOptionsCollection.Add(GetBadgeReaderSetupMenuButton(info));

            mMenuOptionsCollection.Add(ToolControlDevice.OverlayControls.MainMenuItemFactory.CreateServiceDiagnosticsWrappedAccessMenuItem(info));

            if (!info.IsEmployeeLoggedIn)
                mMenuOptionsCollection.Add(ToolControlDevice.OverlayControls.MainMenuItemFactory.CreateForceReinitItem(info));
        }

        /// <summary>
        /// Static and needing only info, so the badge scanner item can be built without a menu
        /// instance, and its label joins two localized strings with a colon.
        /// </summary>
        public static IMenuButtonProvider GetBadgeReaderSetupMenuButton(IDeviceInfo info)
        {
            return new ToolControlDevice.OverlayControls.MenuItemWrappedAccess(GUIStrings.Diagnostics + ": " + GUIStrings.BadgeScanner, info,
                Permissions.RfidTagDiagnostics, ConditionLocations.PortalBadgeReaderSetupDiagnostics,
                (cb) => new PortalBadgeReaderSetupVM(info, cb).Launch());
        }
    }

    public class PortalSystemChangesMenuVM : ToolControlDevice.OverlayControls.AbstractDeviceMenuVM
    {
        private readonly PortalHardware mHardware;

        public PortalSystemChangesMenuVM(IDeviceInfo info, PortalHardware portalHardware)
            : base(info, GUIStrings.Troubleshooting)
        {
            mHardware = portalHardware;

            mMenuOptionsCollection.Add(new ToolControlDevice.OverlayControls.MenuItemWrappedAccess(GUIStrings.Change + ": " + GUIStrings.ServiceConnection, info,
                Permissions.PortalModify, ConditionLocations.PortalServiceConnectionEditor,
                (cb) => new ToolControlDevice.OverlayControls.JoinServiceOverlayVM(info, info.Device.SerialNumber, null, cb,false).Launch()));

            mMenuOptionsCollection.Add(new ToolControlDevice.OverlayControls.MenuItemWrappedAccess(GUIStrings.Change + ": " + EnumStrings.HotLinkTargetTypes_DashboardTab, info,
                Permissions.PortalEditDashboard, ConditionLocations.DashboardCustomEditor,
                (cb) => ForceLoginBeforeLaunch(ConditionLocations.DashboardCustomEditor, () => LaunchDashboardEditor(cb), cb)));
        }

        private void LaunchDashboardEditor(System.Action<object> callback)
        {
            // Falls back to an empty title when the localized Editing string is null.
            new StandardOverlayVM(mDeviceInfo, GUIStrings.Editing ?? "",
                new ToolControlGUI.AdminClient.AdminDashboardCustomEditorVM(mDeviceInfo),
                HelpMenuKey.None, false, default, false, callback).Launch();
        }

        private void ForceLoginBeforeLaunch(ConditionLocations location, System.Action postLogInAction, System.Action<object> failureCallback)
        {
            // On success the post-login action runs. On failure the caller's callback is first
            // invoked with null, then an error overlay is launched for the given location carrying
            // the failure value x.
            ServiceHelper.AdminLoginCheck(Info, ConditionLocations.AdminLoginCheck, () => postLogInAction?.Invoke(),
                (x) =>
                {
                    failureCallback?.Invoke(null);
                    new ToolControlGUI.Shared.ErrorMessageOverlayVM(new ToolControlSystem.ConditionInfo(x, location), Info).Launch();
                });
        }
    }
}
