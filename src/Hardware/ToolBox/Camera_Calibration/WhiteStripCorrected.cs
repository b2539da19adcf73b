/*
 * Holds one white strip finder together with the cut-in values and camera region rows derived from
 * it. The bottom row and the view start are computed from CameraRoiTopRow.
 */
using ToolControlDevice.Hardware.CameraBoard;
using ToolControlDevice.Hardware.Commands;
using ToolControlGUI;
using ToolControlGUI.Shared.Images;
using ToolControlSystem;
using ToolControlSystem.LocalizedText;

namespace ToolControlDevice.Hardware.Toolbox.Camera_Calibration
{
    public class WhiteStripCorrected
    {
        public WhiteStripFinder Finder { get; }
        public int TopCutIn { get; }
        public int BottomCutIn { get; }
        public int CameraRoiTopRow { get; }
        /// <summary>
        /// The region spans 256 rows, so a top row of 100 gives a bottom row of 355.
        /// </summary>
        public int CameraRoiBottomRow => CameraRoiTopRow + 256 - 1;
        /// <summary>
        /// The view starts 16 rows above the region: a top row of 100 gives 84.
        /// </summary>
        public int CameraViewRowStart => CameraRoiTopRow - 16;

        public WhiteStripCorrected(WhiteStripFinder finder, int topCutIn, int bottomCutIn, int cameraRoiTopRow)
        {
            Finder = finder;
            TopCutIn = topCutIn;
            BottomCutIn = bottomCutIn;
            CameraRoiTopRow = cameraRoiTopRow;
        }
    }
}
