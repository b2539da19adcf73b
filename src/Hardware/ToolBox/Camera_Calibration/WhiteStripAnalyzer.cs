using System;
using System.Collections.Generic;
using System.Linq;
using Common;

namespace ToolControlDevice.Hardware.Toolbox.Camera_Calibration
{
    /// <summary>
    /// Places each camera's scan window from the white strip it saw in the analysed drawers (first
    /// drawer, drawer 2, bottom drawer). The 256-row region of interest is centred on the rows the
    /// strips cover in all of them; the cut-ins of each drawer are the rows from the region's edges
    /// to that drawer's strip, <see cref="WhiteStripFinder.WHITE_STRIP_MARGIN"/> rows inside its
    /// edges. Row numbers are image space.
    /// <para>
    /// The strip lists hold one finder array (one finder per analysed drawer) per camera of the
    /// strip; cameras 3 and 4 of a six-camera box are taken from the left strip.
    /// </para>
    /// </summary>
    public class WhiteStripAnalyzer
    {
        private const int ROI_ROW_COUNT = 256;

        /// <summary>Per camera (index = camera id - 1), one result per analysed drawer.</summary>
        public List<List<WhiteStripCorrected>> Correcteds { get; } = new List<List<WhiteStripCorrected>>();

        public WhiteStripAnalyzer(List<WhiteStripFinder[]> whiteStripLeft, List<WhiteStripFinder[]> whiteStripRight)
        {
            var finders = new SortedDictionary<int, WhiteStripFinder[]>();
            AddStrip(finders, whiteStripRight);
            AddStrip(finders, whiteStripLeft);

            foreach (var camera in finders)
            {
                Correcteds.Add(Analyze(camera.Key, camera.Value));
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Keys the finders by camera id; a later strip replaces an earlier one's cameras.</summary>
        private static void AddStrip(SortedDictionary<int, WhiteStripFinder[]> finders, List<WhiteStripFinder[]> strip)
        {
            foreach (var cameraFinders in strip ?? new List<WhiteStripFinder[]>())
            {
                var any = cameraFinders?.FirstOrDefault(f => f != null);
                if (any != null)
                {
                    finders[any.CameraId] = cameraFinders;
                }
            }
        }

        //---------------------------------------------------------------------------------------------
        private static List<WhiteStripCorrected> Analyze(int cameraId, WhiteStripFinder[] drawerFinders)
        {
            var strips = drawerFinders.Where(f => f != null)
                                      .Select(f => (finder: f, top: f.TopRowInRawCalibrationSpace + f.CalImage.Origin.Y,
                                                    bottom: f.BottomRowInRawCalibrationSpace + f.CalImage.Origin.Y))
                                      .ToList();
            int unionTop = strips.Min(s => s.top);
            int unionBottom = strips.Max(s => s.bottom);
            if (unionBottom - unionTop + 1 > ROI_ROW_COUNT)
            {
                Log.Write(Log.Type.Warning, $"Camera {cameraId}: white strips span {unionBottom - unionTop + 1} rows, more than the {ROI_ROW_COUNT}-row window");
            }

            int roiTop = (unionTop + unionBottom + 1) / 2 - ROI_ROW_COUNT / 2;
            int roiBottom = roiTop + ROI_ROW_COUNT - 1;

            return drawerFinders.Select(f =>
            {
                if (f == null)
                {
                    return new WhiteStripCorrected(null, 0, 0, roiTop);
                }

                int top = f.TopRowInRawCalibrationSpace + f.CalImage.Origin.Y;
                int bottom = f.BottomRowInRawCalibrationSpace + f.CalImage.Origin.Y;
                int topCutIn = Math.Max(0, Math.Min(ROI_ROW_COUNT - 1, top + WhiteStripFinder.WHITE_STRIP_MARGIN - roiTop));
                int bottomCutIn = Math.Max(0, Math.Min(ROI_ROW_COUNT - 1, roiBottom - (bottom - WhiteStripFinder.WHITE_STRIP_MARGIN)));
                return new WhiteStripCorrected(f, topCutIn, bottomCutIn, roiTop);
            }).ToList();
        }
    }
}
