/*
 * Shows a white strip image with the camera region and its cut-in bounds drawn over it as
 * horizontal lines. The image is built in the constructor only when a finder exists; without one,
 * Activate finishes at once and nothing is shown.
 */
using System.Drawing;
using System.Linq;
using ToolControlDevice.Hardware.Commands;
using ToolControlGUI;
using ToolControlGUI.Shared.Images;
using ToolControlSystem;
using ToolControlSystem.LocalizedText;

namespace ToolControlDevice.Hardware.Toolbox.Camera_Calibration
{
    public class WhiteStripCorrectedVM : AbstractImageOverlayVM
    {
        private WhiteStripCorrected mCorrected;

        /// <summary>
        /// The title is worked out before the base constructor runs, which is why GetTitleText is
        /// static and gets the data passed in.
        /// </summary>
        public WhiteStripCorrectedVM(WhiteStripCorrected corrected, IDisplayManagerInfo info, string titleText = null)
            : base(GetTitleText(titleText, corrected), info, true)
        {
            mCorrected = corrected;

            if (mCorrected.Finder != null)
            {
                int[] imageData = CreateImageData();
                LoadImageSource(imageData, mCorrected.Finder.Resolution);
            }
        }

        /// <summary>
        /// If no titleOverride, create a default based on data.
        /// </summary>
        private static string GetTitleText(string titleOverride, WhiteStripCorrected corrected)
        {
            // The default title reads corrected.Finder, so a finder is needed unless a title is
            // supplied.
            if (!string.IsNullOrEmpty(titleOverride))
            {
                return titleOverride;
            }

            return $"{GUIStrings.Camera}: {corrected.Finder.CameraId} - " +
                $"{corrected.Finder.ApproximateFidSpacing} pixels / FID";
        }

        public override void Activate()
        {
            // With no finder there is no image to show, so the view reports itself finished at
            // once.
            if (mCorrected.Finder == null)
            {
                OnFinished();
                return;
            }

            base.Activate();
        }

        private int[] CreateImageData()
        {
            // ToArray makes a new array, so the lines are drawn on a copy and the finder's own
            // data is left as it is.
            int[] merged = mCorrected.Finder.ImageData.ToArray();

            // Indicator lines for the full image
            var offset = mCorrected.Finder.CalImage.Origin.Y;
            merged
                .AddRowIndicator(
                mCorrected.Finder.Resolution,
                mCorrected.CameraRoiTopRow - offset,
                System.Drawing.Color.Red);
            merged
                .AddRowIndicator(
                mCorrected.Finder.Resolution,
                mCorrected.CameraRoiBottomRow - offset,
                System.Drawing.Color.Red);

            // Indicator lines for the teeny teeny itty bitty image
            merged
                .AddRowIndicator(
                mCorrected.Finder.Resolution,
                mCorrected.CameraRoiTopRow + mCorrected.TopCutIn - offset,
                System.Drawing.Color.Yellow);
            // With bottom row 355, BottomCutIn 12 and origin 50, the lower yellow line is at row
            // 293.
            merged
                .AddRowIndicator(
                mCorrected.Finder.Resolution,
                mCorrected.CameraRoiBottomRow - mCorrected.BottomCutIn - offset,
                System.Drawing.Color.Yellow);

            return merged;
        }
    }
}
