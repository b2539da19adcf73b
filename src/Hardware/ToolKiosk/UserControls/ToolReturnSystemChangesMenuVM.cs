/*
 * Builds the system-changes menu for a tool return kiosk with two options, one to change the
 * service connection and one to configure doors. Each option is a MenuItemWrappedAccess given its
 * permission list, a condition location and a lambda that launches an overlay with the menu
 * callback. The door option comes from a public static helper, so other menus can add the same
 * button for a given hardware instance.
 */
using ToolControlDevice.Hardware.ToolKiosk.Configuration;
using ToolControlDevice.OverlayControls;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware.ToolKiosk.UserControls
{
    /// <summary>
    /// System changes menu container for a ToolReturn system.
    /// </summary>
    internal class ToolReturnSystemChangesMenuVM : AbstractDeviceMenuVM
    {
        private readonly ToolReturnHardware mToolReturnHardware;

        /// <param name="info">The base device services</param>
        /// <param name="toolReturnHardware">The HAL instance</param>
        public ToolReturnSystemChangesMenuVM(IDeviceInfo info, ToolReturnHardware toolReturnHardware) : base(info, GUIStrings.SystemChanges)
        {
            mToolReturnHardware = toolReturnHardware;
            // Launches the join-service overlay for this device's serial number; no precondition
            // check is passed for this option.
            mMenuOptionsCollection.Add(new MenuItemWrappedAccess(GUIStrings.Change + ": " + GUIStrings.ServiceConnection, info, new[] { Permissions.SshService, Permissions.Maintenance, Permissions.Service }, ConditionLocations.MenuSystemSettingsKioskToolReturnServiceResetClicked, cb => new JoinServiceOverlayVM(info, info.Device.SerialNumber, null, cb, false).Launch()));
            mMenuOptionsCollection.Add(GetDoorConfigurationButton(info, mToolReturnHardware));
        }

        /// <summary>
        /// Get a pre-defined Door Configuration Menu Option
        /// </summary>
        /// <param name="info"></param>
        /// <param name="toolReturnHardware"></param>
        /// <returns></returns>
        public static IMenuButtonProvider GetDoorConfigurationButton(IDeviceInfo info, ToolReturnHardware toolReturnHardware)
        {
            // The null-coalesce keeps the label non-null if the localized string is missing. The
            // extra lambda runs FxConfigurationSelectVM.PreConditionCheck against the same
            // hardware instance that the launched overlay receives.
            return new MenuItemWrappedAccess(GUIStrings.ToolReturnDoorConfiguration ?? "", info, new[] { Permissions.Administrator, Permissions.Maintenance, Permissions.Service }, ConditionLocations.MenuSystemSettingsKioskToolReturnDoorConfiguration, cb => new FxConfigurationSelectVM(info, toolReturnHardware, cb).Launch(), () => FxConfigurationSelectVM.PreConditionCheck(toolReturnHardware));
        }
    }

}
