/*
 * Lists the drawers that have a stored foam file, shows the chosen drawer's parsed foam file for
 * confirmation, and on confirmation starts foam training for that drawer. DrawerSelectFilter
 * decides which drawers are offered, ButtonLaunchMethod moves parsing and display to a background
 * task, and the confirm dialog's callback, OnUserConfirmResponse, launches the training overlay
 * and then finishes this menu. The filter and the display build the file location from the same
 * three inputs: type DrawerFoam, the drawer number and the device serial number. They therefore
 * resolve the same path.
 */
using System.Collections.Generic;
using System.IO;
using ToolControlDevice.OverlayControls;
using ToolControlGUI;
using ToolControlGUI.Shared.Devices;
using ToolControlOperations.FileTransfer;
using ToolControlOperations.FoamFiles;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware.Toolbox.UserControls
{
    public class ChangeDrawerFoamMenuVM : AbstractDrawerSelectorMenuVM
    {
        public ChangeDrawerFoamMenuVM(IDeviceInfo info, ToolboxHardware toolboxHardware) : base
            (info, toolboxHardware, $"{GUIStrings.New}: {GUIStrings.FoamFile}", GUIStrings.NoneAvailable, 
            ConditionLocations.TOOLBOX_CHANGE_DRAWER_FOAM_MENU, true, true, true) { }

        protected override void ButtonLaunchMethod(int drawerNumber)
        {
            // Parsing the foam file and building its image run off the caller's thread. The drawer
            // number is captured by the lambda.
            ThreadHelper.BackgroundTaskWithDisplayHandler(ConditionLocations.TOOLBOX_GENERAL_STATION_MENU, mDeviceInfo, () => 
                DisplayFoamFileContentsForUserConfirm(drawerNumber));
        }

        private void DisplayFoamFileContentsForUserConfirm(int drawerNumber)
        {
            var loc = new FileTypesLocator(new WcfFileTransferRequest
            {
                Type = FileTypes.DrawerFoam,
                TypeIndex = drawerNumber,
                SerialNumber = mDeviceInfo.Device.SerialNumber
            });

            var parsedFoamFile = FoamFileParser.ParseFoamFile(loc.FullPath);
            // The dialog gets a one-entry list of drawer number, image and header. The callback
            // captures the drawer number so the response can be tied back to it.
            new FoamFileConfirmVM(mDeviceInfo.DeviceLocation, new List<(int, System.Windows.Media.ImageSource, FoamFileInfo)>
            {
                (drawerNumber, parsedFoamFile.GetImageSource(), parsedFoamFile.HeaderInfo)
            }, Info, r => OnUserConfirmResponse(r, drawerNumber)).Launch();
        }

        private void OnUserConfirmResponse(bool confirmed, int drawerNumber)
        {
            Common.Log.Write($"User confirm response: {confirmed}");
            // A declined confirmation only logs, leaving this menu open so another drawer can be
            // picked.
            if (confirmed)
            {
                new DrawerFoamTrainingOverlayVM(drawerNumber, true,
                    mToolboxHardware.HardwareLayer, mDeviceInfo).Launch();
                // The menu is finished only after the overlay's Launch call returns.
                FinishCommand.Execute(null);
            }
        }

        protected override bool DrawerSelectFilter(int drawerNumber)
        {
            var loc = new FileTypesLocator(new WcfFileTransferRequest
            {
                Type = FileTypes.DrawerFoam,
                TypeIndex = drawerNumber,
                SerialNumber = mDeviceInfo.Device.SerialNumber
            });

            // Only existence is checked here. A present but unparsable file still makes the drawer
            // selectable and fails later, when DisplayFoamFileContentsForUserConfirm parses it.
            return File.Exists(loc.FullPath);
        }
    }
}
