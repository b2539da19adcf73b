/*
 * Builds the troubleshooting menu for a tool return kiosk. Items are added in this order: kiosk
 * diagnostics, the FX door won't-close wizard, service diagnostics and latch address assignment.
 * Three are built here, each with a permission list, a condition location, a lambda that launches
 * its VM with the stored hardware and a precondition check on that hardware. The service
 * diagnostics item comes from a shared factory.
 */
using ToolControlDevice.Hardware.ToolKiosk.Configuration;
using ToolControlDevice.Hardware.ToolKiosk.Diagnostics;
using ToolControlDevice.OverlayControls;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace ToolControlDevice.Hardware.ToolKiosk.UserControls
{
    /// <summary>
    /// Troubleshooting menu container for a ToolReturn system.
    /// </summary>
    public class ToolReturnTroubleshootingMenuVM : AbstractDeviceMenuVM
    {
        private readonly ToolReturnHardware mToolReturnHardware;

        /// <summary>
        /// The VM constructor
        /// </summary>
        /// <param name="info">The device base class</param>
        /// <param name="toolReturnHardware">The HAL Instance</param>
        public ToolReturnTroubleshootingMenuVM(IDeviceInfo info, ToolReturnHardware toolReturnHardware) : base(info, GUIStrings.Troubleshooting)
        {
            // The launch and precondition lambdas below read this field, so each launched VM works
            // on the hardware instance given to the constructor.
            mToolReturnHardware = toolReturnHardware;

            mMenuOptionsCollection.Add(new MenuItemWrappedAccess(GUIStrings.Diagnostics, info, new[] { Permissions.Diagnostics, Permissions.Service }, ConditionLocations.ServiceMenuToolKioskDiagnosticsButtonClicked, cb => new KioskDiagnosticsVM(info, mToolReturnHardware, cb).Launch(), () => KioskDiagnosticsVM.PreConditionCheck(mToolReturnHardware)));

            // The Original TR FX door!  Allow access to FX Door Won't Close Troubleshooting Wizard
            mMenuOptionsCollection.Add(new MenuItemWrappedAccess(GUIStrings.FxDoorWontCloseDiagnosticsTitle, info, new[] { Permissions.Diagnostics, Permissions.Service }, ConditionLocations.MenuSystemKioskToolReturnFlexDoorWontCloseDiagnostics, cb => new FxDoorNoCloseTroubleshootingVM(info, mToolReturnHardware, cb).Launch(), () => FxDoorNoCloseTroubleshootingVM.PreConditionCheck(mToolReturnHardware)));

            // Built by MainMenuItemFactory from device info alone, without the hardware instance.
            mMenuOptionsCollection.Add(MainMenuItemFactory.CreateServiceDiagnosticsWrappedAccessMenuItem(info));
            // ToolReturnSetup is read with ?., so if it is null both the assigner and its
            // precondition check receive null module items.
            mMenuOptionsCollection.Add(new MenuItemWrappedAccess(GUIStrings.FxLatchAddressAssignment, info, new[] { Permissions.Administrator, Permissions.Maintenance, Permissions.Service }, ConditionLocations.ToolReturnLatchAddressAssignmentWizard, cb => new FxLatchAssignerVM(info, info.DeviceParameters.ToolReturnSetup?.ModuleItems, mToolReturnHardware, cb).Launch(), () => FxLatchAssignerVM.PreConditionCheck(mToolReturnHardware, info.DeviceParameters.ToolReturnSetup?.ModuleItems)));



        }
    }
}
