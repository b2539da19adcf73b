using System;

namespace ToolControlOperations.FoamFiles
{
    /// <summary>
    /// The scale of foam files. A foam file measures in foam points, and a drawer's calibration
    /// gives its fiducial spacing in drawer image pixels: there are <see cref="FOAM_POINTS_PER_FID_SPACING"/>
    /// foam points between two fiducials, so a drawer's pixels per foam point is its fiducial
    /// spacing in pixels divided by that (<see cref="SilStretcher.GetPixelsPerFoamPoint"/>).
    /// </summary>
    public static class FoamConstants
    {
        /// <summary>Foam points between two fiducials.</summary>
        internal const int FOAM_POINTS_PER_FID_SPACING = 10;

        /// <summary>
        /// Drawer image lines count from the back of the drawer (line 0) towards the front; the foam
        /// begins within this many fiducial spacings of line 0.
        /// </summary>
        internal const double COMPLETE_SCAN_BACK_LINE_FID_SPACINGS = 1.0;

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The drawer image line a scan must reach for the whole foam to be seen: a scan whose last
        /// line seen is this one or a lower one (nearer the back) is complete. One fiducial spacing
        /// from the back, e.g. 30 for a spacing of 30.4 pixels.
        /// </summary>
        public static int GetCompleteScanBackLineInPixels(double fidSpacingInPixels)
        {
            return (int)Math.Round(COMPLETE_SCAN_BACK_LINE_FID_SPACINGS * fidSpacingInPixels);
        }
    }
}
