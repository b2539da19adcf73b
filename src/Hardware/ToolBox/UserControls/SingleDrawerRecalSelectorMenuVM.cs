/*
 * Drawer picker for single-drawer full calibration. Every drawer is offered, and picking one
 * constructs a SingleDrawerCalibration whose completion finishes this menu. Finish and cancel both
 * run the base handling and then invoke the caller's callback with null. The calibration menu
 * passes its menu-item callback in here.
 */
using System;
using ToolControlDevice.Hardware.Toolbox.Camera_Calibration;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem;

namespace ToolControlDevice.Hardware.Toolbox.UserControls
{
    public class SingleDrawerRecalSelectorMenuVM : AbstractDrawerSelectorMenuVM
    {
        private readonly System.Action<object> mCallback;

        public SingleDrawerRecalSelectorMenuVM(IDeviceInfo info, ToolboxHardware toolboxHardware, Action<object> callback) 
            : base(info, toolboxHardware, GUIStrings.ToolboxCalibration + ": " + GUIStrings.Full, GUIStrings.NoneAvailable, ConditionLocations.SingleDrawerCalibrationListOverlay, 
                  true, true, false)
        {
            mCallback = callback;
        }

        protected override void ButtonLaunchMethod(int drawerNumber)
        {
            // The completion callback routes into FinishCommandExecute, so the outer callback
            // fires when calibration reports back.
            new SingleDrawerCalibration(drawerNumber, mDeviceInfo, mToolboxHardware, x => FinishCommandExecute());
        }

        protected override void FinishCommandExecute()
        {
            base.FinishCommandExecute();
            mCallback?.Invoke(null);
        }

        protected override void CancelCommandExecute()
        {
            base.CancelCommandExecute();
            mCallback?.Invoke(null);
        }

        /// <summary>
        /// No filtering, so every drawer is selectable.
        /// </summary>
        protected override bool DrawerSelectFilter(int drawerNumber)
        {
            return true;
        }
    }
}
