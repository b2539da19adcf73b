/*
 * Builds the toolbox calibration menu from five entries in order: full, single drawer, white
 * balance, camera chip configuration and all camera views. Each entry requires the
 * ManageCalibration permission. Each also pairs a launcher, which receives a completion callback
 * cb, with a precondition check against the same toolbox hardware. Full, white balance and
 * all-camera launchers only construct their object. The single drawer and chip configuration
 * launchers construct a view model and call Launch on it.
 */
using System.Runtime.CompilerServices;
using ToolControlGUI;
using ToolControlDevice.OverlayControls;
using ToolControlGUI.Shared;
using ToolControlSystem.LocalizedText;
using ToolControlDevice.Hardware.Toolbox.Camera_Calibration;
using ToolControlSystem.Enums;
using ToolControlSystem;


namespace ToolControlDevice.Hardware.Toolbox.UserControls
{
    public class ToolboxCalibrationMenuVM : AbstractDeviceMenuVM
    {
        public ToolboxCalibrationMenuVM(IDeviceInfo info, ToolboxHardware toolboxHardware)
            : base(info, GUIStrings.ToolboxCalibration)
        {
            // Full calibration passes cb straight through; its precondition runs against the same
            // toolboxHardware instance the launcher uses.
            mMenuOptionsCollection.Add(new MenuItemWrappedAccess(GUIStrings.ToolboxCalibration + ": " + GUIStrings.Full, info, Permissions.ManageCalibration,
                ConditionLocations.OverlayCalibrationStartedCalFullButton,
                        cb => new FullCalibration(info, toolboxHardware, cb),
                                                 () => FullCalibration.PreConditionCheck(toolboxHardware)));

            // Single drawer opens the drawer picker, which invokes cb with null on both finish and
            // cancel.
            mMenuOptionsCollection.Add(new MenuItemWrappedAccess(GUIStrings.ToolboxCalibration + ": " + GUIStrings.SingleDrawer, info, 
                                                                Permissions.ManageCalibration,
                                                                ConditionLocations.CalibrationMenuSingleDrawerButton,
                cb => new SingleDrawerRecalSelectorMenuVM(mDeviceInfo, toolboxHardware, cb).Launch(),
                                                       () => SingleDrawerCalibration.PreConditionCheck(toolboxHardware)));

            // White balance only; like full calibration it is constructed with cb and not launched
            // here.
            mMenuOptionsCollection.Add(new MenuItemWrappedAccess(GUIStrings.ToolboxCalibration + ": " + GUIStrings.WhiteBalance, info, 
                                                                  Permissions.ManageCalibration,
                                                                  ConditionLocations.OverlayWhiteBallanceOnlyCalibrationButton,
                cb => new WhiteBalanceOnlyCalibration(mDeviceInfo, toolboxHardware, cb),
                                                      () => WhiteBalanceOnlyCalibration.PreConditionCheck(toolboxHardware)));

            // Camera chip configuration edit view, launched immediately with cb for completion.
            mMenuOptionsCollection.Add(new MenuItemWrappedAccess(GUIStrings.ToolboxCalibration + ": " + GUIStrings.CameraChipConfiguration, info, 
                                                                    Permissions.ManageCalibration, 
                                                                    ConditionLocations.CameraCalConfigButton,
                cb => new Camera_Calibration.CameraChipConfig.CameraChipConfigEditVM(mDeviceInfo, toolboxHardware, cb).Launch(),
                                                            () => Camera_Calibration.CameraChipConfig.CameraChipConfigEditVM.PreConditionCheck(toolboxHardware)));



            // All camera views manager, the last entry in the menu.
            mMenuOptionsCollection.Add(new MenuItemWrappedAccess(GUIStrings.ToolboxCalibration + ": " + GUIStrings.AllCameras, info, Permissions.ManageCalibration,
               ConditionLocations.AllCamerasManagerButton,
                       cb => new AllCameraViewsManager(mDeviceInfo, toolboxHardware, cb),
                                                () => AllCameraViewsManager.PreConditionCheck(toolboxHardware)));
        }
    }
}
