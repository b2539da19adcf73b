/*
 * Builds the toolbox troubleshooting menu entirely in the constructor by adding entries to the
 * inherited option collection. Diagnostic entries are MenuItemWrappedAccess items. Each takes a
 * permission, a condition location, a launcher that receives a callback to pass into the launched
 * view model, and a precondition check against the toolbox hardware. Other entries are
 * MainMenuItem instances or come from the shared MainMenuItemFactory.
 */
using ToolControlDevice.Hardware.Toolbox.DrawerImageDiagnostics;
using ToolControlDevice.Hardware.Toolbox.LockDiagnostics;
using ToolControlDevice.OverlayControls;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace ToolControlDevice.Hardware.Toolbox.UserControls
{
    public class ToolboxTroubleshootingMenuVM : AbstractDeviceMenuVM
    {
        private readonly ToolboxHardware mToolboxHardware;

        public ToolboxTroubleshootingMenuVM(IDeviceInfo info, ToolboxHardware toolboxHardware) : base(info, GUIStrings.Troubleshooting)
        {
            mToolboxHardware = toolboxHardware;
           
            // Requires MAINTENANCE_DEBUG. The lock diagnostics view only launches after
            // LockDiagnosticsVM.PreConditionCheck is evaluated against the hardware.
            mMenuOptionsCollection.Add(new MenuItemWrappedAccess($"{GUIStrings.Lock}: {GUIStrings.Diagnostics}", info, Permissions.MAINTENANCE_DEBUG, 
                ConditionLocations.TOOLBOX_LOCK_DIAGNOSTICS, 
                cb => new LockDiagnosticsVM(info, mToolboxHardware, cb).Launch(), () => LockDiagnosticsVM.PreConditionCheck(mToolboxHardware)));

            // Unlike the other entries, this button is built without a permission argument.
            mMenuOptionsCollection.Add(GetCameraCalibrationMenuButton(mDeviceInfo, mToolboxHardware));

            // Retraining requires MAINTENANCE_SETUP rather than MAINTENANCE_DEBUG.
            mMenuOptionsCollection.Add(new MainMenuItem(GUIStrings.RetrainDrawer, Permissions.MAINTENANCE_SETUP, () => 
                new DrawerRetrainSelectorMenuVM(mDeviceInfo, mToolboxHardware).Launch(), 
                ConditionLocations.TOOLBOX_RETRAIN_DRAWER));

            mMenuOptionsCollection.Add(new MenuItemWrappedAccess($"{GUIStrings.ArchiveImage}: {GUIStrings.Diagnostics}", info, Permissions.MAINTENANCE_DEBUG,
                ConditionLocations.TOOLBOX_ARCHIVE_IMAGE_DIAGNOSTICS,
                cb => new DrawerImageDiagnosticsVM(mToolboxHardware, info, cb).Launch(), () => DrawerImageDiagnosticsVM.PreConditionCheck(mToolboxHardware)));
         
            // The valid drawer list is computed inside the launcher, so it reflects the state at
            // launch time, not at menu construction.
            mMenuOptionsCollection.Add(new MenuItemWrappedAccess($"{GUIStrings.RoiScalingDiagnosticsButton}", info, Permissions.MAINTENANCE_DEBUG,
                ConditionLocations.TOOLBOX_ROI_SCALING_DIAGNOSTICS,
                cb => new DrawerRoiCorrectionVM(info, DrawerRoiCorrectionVM.GetListOfValidDrawerNumbers(info), cb).Launch(),
                () => DrawerRoiCorrectionVM.PreConditionCheck(mToolboxHardware)));
            
            // The service diagnostics and force-reinit entries come from the shared factory and
            // depend only on the device info.
            mMenuOptionsCollection.Add(MainMenuItemFactory.CreateServiceDiagnosticsWrappedAccessMenuItem(info));

            mMenuOptionsCollection.Add(MainMenuItemFactory.CreateForceReinitItem(info));
        }

        /// <summary>
        /// Static, and takes its dependencies as arguments, so the calibration button can be built
        /// without an instance of this menu.
        /// </summary>
        public static IMenuButtonProvider GetCameraCalibrationMenuButton(IDeviceInfo info, ToolboxHardware toolboxHardware)
        {
            return new MainMenuItem(GUIStrings.ToolboxCalibration, () => new ToolboxCalibrationMenuVM(info, toolboxHardware).Launch(), 
                ConditionLocations.TOOLBOX_CALIBRATION_MENU);
        }
    }
}
