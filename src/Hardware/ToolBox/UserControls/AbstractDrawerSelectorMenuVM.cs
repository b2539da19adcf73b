/*
 * Base for menus that offer one button per toolbox drawer. The drawer count is read from the first
 * camera calibration entry and limited to 0..14. A subclass filter decides which drawers get
 * buttons, and a subclass launch method receives the chosen drawer number. When no drawer passes
 * the filter, the menu shows a single button that does nothing and carries the no-items message.
 */
using System;
using System.Collections.Generic;
using ToolControlDevice.OverlayControls;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlHardware.Communication.Commands;
using System.Linq;
using ToolControlDevice.Hardware.CameraBoard;
using ToolControlSystem.LocalizedText; 

namespace ToolControlDevice.Hardware.Toolbox.UserControls
{
    public abstract class AbstractDrawerSelectorMenuVM : AbstractDeviceMenuVM
    {
        protected ToolboxHardware mToolboxHardware;
        private readonly bool mHardwareMustSupportStateChange;
        private readonly bool mHardwareMustSupportLogIn;
        private readonly bool mHardwareCannotBeLoggingOut;
        private readonly ConditionLocations mButtonLocation;
        protected readonly string NoItemsMessage;

        /// <summary>
        /// Called from the base constructor, before any constructor code in the subclass has run,
        /// so an override must not rely on the subclass's own initialised fields.
        /// </summary>
        protected abstract bool DrawerSelectFilter(int drawerNumber);
        protected abstract void ButtonLaunchMethod(int drawerNumber);

        protected AbstractDrawerSelectorMenuVM(IDeviceInfo info, ToolboxHardware toolboxHardware, string titleString, string noItemsMessage, ConditionLocations buttonLocation, 
            bool hardwareMustSupportStateChange = true, bool hardwareCannotBeLoggingOut = true, bool hardwareMustSupportLogIn = true) : base(info, titleString)
        {
            mHardwareMustSupportLogIn = hardwareMustSupportLogIn;
            mHardwareMustSupportStateChange = hardwareMustSupportStateChange;
            mHardwareCannotBeLoggingOut = hardwareCannotBeLoggingOut;
            mToolboxHardware = toolboxHardware;
            mButtonLocation = buttonLocation;
            NoItemsMessage = noItemsMessage;
            int numDrawers = 0;
            // Drawers are read only when the calibration set is a non-empty
            // List<CameraCalibrationData>; otherwise the count stays 0. A negative stored count is
            // raised to 0.
            if (mToolboxHardware?.HardwareLayer?.CameraCalibrationDataSet is List<CameraCalibrationData> dataList && dataList.Count > 0)
                numDrawers = Math.Max(mToolboxHardware.HardwareLayer.CameraCalibrationDataSet[0].NumToolboxDrawers, 0);
            // Caps the menu at 14 drawer buttons even if the calibration data reports more.
            numDrawers = Math.Min(numDrawers, 14);
            for (int i = 1; i <= numDrawers; i++)
            {
                // The lambda captures this per-iteration copy; capturing the for-loop variable
                // itself would give every button the value after the loop ends.
                int closureCopy = i;
                if (DrawerSelectFilter(closureCopy))
                {
                    mMenuOptionsCollection.Add(new MainMenuItem($"{GUIStrings.Drawer} {closureCopy}", () => ButtonLaunchMethod(closureCopy), buttonLocation, false, false));
                }
            }

            if (mMenuOptionsCollection.Count == 0)
            {
                // Keeps the menu from being empty; the item has an empty action, so pressing it
                // does nothing.
                mMenuOptionsCollection.Add(new MainMenuItem(NoItemsMessage, () => { }, buttonLocation, false, false));
            }
        }
    }
}
