/*
 * Lists the drawers that can be retrained and, when one is picked, opens
 * DrawerRetrainOptionsSelectVM for it. It then launches a foam-training overlay chosen from the
 * modes that dialog reports back. A drawer appears only if its training image file exists on disk
 * for this device's serial number. A Cameras result starts the drawer-number training overlay. Any
 * other non-None result builds a pocket signature training request from the individual flags.
 */
using System;
using System.IO;
using Common;
using ToolControlDevice.Hardware.Toolbox.DrawerTraining;
using ToolControlDevice.OverlayControls;
using ToolControlOperations.FileTransfer;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;
using ToolControlGUI;
using ToolControlGUI.Shared;

namespace ToolControlDevice.Hardware.Toolbox.UserControls
{
    public class DrawerRetrainSelectorMenuVM : AbstractDrawerSelectorMenuVM
    {
        /// <summary>
        /// Bit flags combined with |. None is 0 and the others are distinct single bits (2, 4, 8,
        /// 16), so any subset fits in one value.
        /// </summary>
        [Flags]
        public enum DrawerRetrainModes
        {
            None = 0,
            Absent = (1 << 1),
            Present = (1 << 2),
            TrainingImage = (1 << 3),
            Cameras = (1 << 4)
        }

        public DrawerRetrainSelectorMenuVM(IDeviceInfo info, ToolboxHardware toolboxHardware) 
            : base(info, toolboxHardware, GUIStrings.RetrainDrawer, GUIStrings.NoneAvailable, ConditionLocations.OverlayRestStageSelectDrawerForTraining, true, true, true)
        {
        }

        /// <summary>
        /// Callback given to the options dialog. A None result returns before FinishCommand, so
        /// this menu stays open.
        /// </summary>
        private void OnModeSelectedCallback(DrawerRetrainModes selectedMode, int drawerNumber)
        {
            if(selectedMode == DrawerRetrainModes.None)
            {
                Log.Write("No selected mode, cancelling");
                return;
            }

            Log.Write($"Launching training mode, drawer {drawerNumber} mode {selectedMode}");

            // Cameras takes precedence over any other flags present in the value.
            if (selectedMode.HasFlag(DrawerRetrainModes.Cameras))
            {
                new OverlayControls.DrawerFoamTrainingOverlayVM(drawerNumber, false, mToolboxHardware.HardwareLayer, mDeviceInfo).Launch();
            }
            else
            {
                // Absent feeds two arguments, and the third argument is 3 when Present is set,
                // else 0. Example: Absent | Present (6) gives true, 3 and false for TrainingImage;
                // Absent alone (2) gives true, 0 and false.
                new OverlayControls.DrawerFoamTrainingOverlayVM(
                new SignatureTrainerBGW.PocketSignatureTrainingRequest(drawerNumber, selectedMode.HasFlag(DrawerRetrainModes.Absent), 
                selectedMode.HasFlag(DrawerRetrainModes.Present) ? 3 : 0, selectedMode.HasFlag(DrawerRetrainModes.TrainingImage), true,
                selectedMode.HasFlag(DrawerRetrainModes.Absent), null), mToolboxHardware.HardwareLayer, mDeviceInfo).Launch();
            }

            // After launching training, the selector finishes itself.
            FinishCommand.Execute(null);
        }

        protected override void ButtonLaunchMethod(int drawerNumber)
        {
            new DrawerRetrainOptionsSelectVM(drawerNumber, mDeviceInfo, OnModeSelectedCallback).Launch();
        }

        /// <summary>
        /// Example: drawer 4 is listed only when the ToolboxTrainingImage file located for this
        /// serial number and type index 4 exists.
        /// </summary>
        protected override bool DrawerSelectFilter(int drawerNumber)
        {
            FileTypesLocator path = new FileTypesLocator(new WcfFileTransferRequest()
            {
                SerialNumber = mDeviceInfo.Device.SerialNumber,
                TypeIndex = drawerNumber,
                Type = FileTypes.ToolboxTrainingImage
            }, null, false);

            return File.Exists(path.FullPath);

        }
    }
}
