/*
 * Shows a live camera view with an optional drawer overlay. The controller adds a Clear button and
 * one button per toolbox drawer; pressing one stores its id as the active drawer, and each new
 * image gets a CameraViewFinder built with that id. On first access the finder debayers the image.
 * For a selected drawer and a 288-row image, it also draws the drawer's cut-in rows and, on the
 * first and last cameras, the dot location columns.
 */
using System;
using System.Collections.Generic;
using ToolControlDevice.Hardware.CameraBoard;
using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlDevice.Hardware.Toolbox;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlGUI.Shared.Images;
using ToolControlGUI.Shared.SelectorLists;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.DisplayClasses;

// ReSharper disable once CheckNamespace
namespace ToolControlDevice.Hardware.Toolbox.Camera_Calibration
{
    public class CameraControllerCameraView : CameraController
    {
        private readonly CameraCalibrationData mCamCalData;
        public override bool IsValid => true;
        /// <summary>
        /// -1 before any choice and 0 after Clear; the finder draws overlays only for values above
        /// zero.
        /// </summary>
        private int mActiveDrawer = -1;
        public CameraControllerCameraView(IHardwareCommandExecuter camera, CameraCalibrationData camCalData, IDisplayManagerInfo info)
            : base (camera, info, camCalData.CameraChipConfig, 0)
        {
            mCamCalData = camCalData;
            var allDrawerButtons = new List<ScreenObjectSelectorDisplay>();
            allDrawerButtons.Add(new ScreenObjectSelectorDisplay(new NameId(0, GUIStrings.Clear),
                    new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.ChangeActiveDrawer_Clear)
                    {
                        CanExecuteDelegate = delegate { return true; },
                        ExecuteDelegate = delegate(object x) { mActiveDrawer = ((ScreenObjectSelectorDisplay)x).Id; }
                    },
                    null, true, GUIStrings.Drawer, GUIStrings.Clear));
            // Drawer buttons use ids 1 to NumToolboxDrawers, matching the one-based numbering the
            // finder turns into an index with id minus 1.
            for (int i = 1; i <= camCalData.NumToolboxDrawers; i++)
            {
                allDrawerButtons.Add(
                    new ScreenObjectSelectorDisplay(new NameId(i, i.ToString()),
                    new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.ChangeActiveDrawer_Id)
                    {
                        CanExecuteDelegate = delegate { return true; },
                        ExecuteDelegate = delegate(object x) { mActiveDrawer = ((ScreenObjectSelectorDisplay)x).Id; }
                    },
                    null, true, GUIStrings.Drawer, GUIStrings.Drawer + " " + i.ToString()));
                    
            }
            mButtonChoices.AddRange(allDrawerButtons, false);
        }
        /// <summary>
        /// A new finder per image picks up whichever drawer is selected at that moment.
        /// </summary>
        protected override IFinder GetFinder(CalibrationImage calImage)
        {
            return new CameraViewFinder(calImage, mCamCalData, mActiveDrawer);
        }
        protected override bool SpecificImageProcessing(IFinder finder, bool adjustmentsAllowed)
        {
            // Live-view text replaces the usual instructions before the base processing runs.
            mUserInstructionsOverride = GUIStrings.LiveView;
            return base.SpecificImageProcessing(finder, adjustmentsAllowed);
        }
    }


    public class CameraViewFinder : IFinder
    {
        public List<string> DetailDisplays { get; } = new List<string>();
        private readonly CameraCalibrationData mCamCalData;
        private readonly CalibrationImage mCalImage;
        private readonly int mActiveDrawer;
        /// <summary>
        /// Built on the first read of ImageData and reused afterwards.
        /// </summary>
        private int[] mImageData;
        
        public CameraViewFinder(CalibrationImage calImage, CameraCalibrationData camCalData, int activeDrawerId)
        {
            mCalImage = calImage;
            mCamCalData = camCalData;
            mActiveDrawer = activeDrawerId;
        }

        public bool IsValid => true;
        public System.Drawing.Size Resolution => mCalImage.Resolution;
        public int[] ImageData
        {
            get
            {
                if (mImageData == null)
                    CreateImageData();
                return mImageData;
            }
        }

        private void CreateImageData()
        {
            mImageData = new CalibrationImageDebayered(mCalImage).ImageData;
            // Overlays need a selected drawer and an image 288 rows high; otherwise the debayered
            // image is left unmarked.
            if (mActiveDrawer > 0)
            {
                if (mCalImage.Resolution.Height == 288)
                {
                    const int highlightThickness = 4;
                    var cutInTop = mCamCalData.CutInsTop[mActiveDrawer - 1];
                    var cutInBottom = mCamCalData.CutInsBottom[mActiveDrawer - 1];
                    // Rows are placed 16 past each cut-in, with the bottom one counted up from the
                    // last row, 287. For example, cut-ins of 10 give rows 26 and 261.
                    mImageData.AddRowIndicator(mCalImage.Resolution, cutInTop + 16,
                        System.Drawing.Color.Red, thickness: highlightThickness);
                    mImageData.AddRowIndicator(mCalImage.Resolution, 287 - cutInBottom - 16,
                        System.Drawing.Color.Red, thickness: highlightThickness);
                    // Column markers appear only on camera 1 and on the last system camera.
                    if (mCalImage.CameraId == 1 || mCalImage.CameraId == mCamCalData.NumSystemCameras)
                    {
                        // Column Highlight
                        var centerDot = mCamCalData.DrawerCalData[mActiveDrawer - 1].DotLocationOffset;
                        var translate = mCamCalData.DrawerCalData[mActiveDrawer - 1].FidSpacingInPixels;
                        mImageData.AddColumnIndicator(mCalImage.Resolution, centerDot, System.Drawing.Color.Gold, thickness: highlightThickness);
                        // Yellow markers sit one fid spacing on either side of the gold centre,
                        // rounded. For example, centre 640 and spacing 100.4 give columns 540 and
                        // 740.
                        mImageData.AddColumnIndicator(mCalImage.Resolution, (int)Math.Round(centerDot - translate), System.Drawing.Color.Yellow,thickness: highlightThickness);
                        mImageData.AddColumnIndicator(mCalImage.Resolution, (int)Math.Round(centerDot + translate), System.Drawing.Color.Yellow,thickness: highlightThickness);
                    }
                } 
            }
            // Records the red, green and blue analog gains of the image for display.
            DetailDisplays.Add($"RGB:{mCalImage.RedGainAnalog}/{mCalImage.GreenGainAnalog}/{mCalImage.BlueGainAnalog}");
        }

        /// <summary>
        /// No verification summary or log output is produced for a live view.
        /// </summary>
        public string VerifiedSummary => null;

        public string LogInfo()
        {
            return string.Empty;
        }
    }
}
