/*
 * Builds the toolbox system changes menu with three entries: foam file, drawer heights and service
 * connection, each gated by its own permission. The drawer heights entry is created by a public
 * static method that takes only info and hardware. That method needs no menu instance.
 */
using ToolControlDevice.OverlayControls;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace ToolControlDevice.Hardware.Toolbox.UserControls
{
    public class ToolboxSystemChangesMenuVM : AbstractDeviceMenuVM
    {
        private readonly ToolboxHardware mToolboxHardware;
        public ToolboxSystemChangesMenuVM(IDeviceInfo info, ToolboxHardware toolboxHardware)
            : base(info, GUIStrings.SystemChanges)
        {
            mToolboxHardware = toolboxHardware;
            // The foam file entry is a MainMenuItem with an action instead of a completion
            // callback or precondition. It opens the drawer foam menu for the stored hardware.
            mMenuOptionsCollection.Add(new MainMenuItem(GUIStrings.Change + ": " + GUIStrings.FoamFile, Permissions.ToolControlChangeFoam, () => new ChangeDrawerFoamMenuVM(mDeviceInfo, mToolboxHardware).Launch(), ConditionLocations.SystemChangesChangeFaomFileButton, false, false));
            mMenuOptionsCollection.Add(GetCameraConfigDrawerHeightsButton(info, toolboxHardware));
            // Service connection has no precondition (null) and passes cb into the join overlay.
            mMenuOptionsCollection.Add(new MenuItemWrappedAccess(GUIStrings.Change + ": " + GUIStrings.ServiceConnection, info, Permissions.ServiceConnect, ConditionLocations.ToolboxSysChangesServerConnect, 
                                                                    cb => new JoinServiceOverlayVM(info, info.Device.SerialNumber, null, cb, false).Launch(), null));
        }

        /// <summary>
        /// Returns a new item on each call; its precondition is the configuration manager's check
        /// against the given hardware.
        /// </summary>
        public static IMenuButtonProvider GetCameraConfigDrawerHeightsButton(IDeviceInfo info, ToolboxHardware toolboxHardware)
        {
            return new MenuItemWrappedAccess(GUIStrings.Change + ": " + GUIStrings.DrawerHeights, info, Permissions.ManageCalibration, ConditionLocations.ToolboxSysChangesDrawerHeights,
                                cb => new Configuration.ConfigurationManagerVM(info, toolboxHardware, cb ).Launch(),
                                    () => Configuration.ConfigurationManagerVM.PreConditionCheck(toolboxHardware));
        }
    }
}
