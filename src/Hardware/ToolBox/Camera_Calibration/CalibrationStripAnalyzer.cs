using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Common;
using static ToolControlDevice.Hardware.CameraBoard.CameraCalibrationData;

namespace ToolControlDevice.Hardware.Toolbox.Camera_Calibration
{
    /// <summary>
    /// Turns the calibration strip images of one drawer (one finder per camera and strip) into what
    /// the cameras are sent: per camera the view column start, the dewarp tables, the rotation
    /// correction (RCP), the fid spacing and the white balance gains, and the drawer's canvas
    /// offsets.
    /// <para>
    /// With new dewarp and column starts (full calibration) the strip images were taken over the
    /// full sensor width: each camera's 1280-column view is placed (centred, then moved so
    /// neighbouring cameras overlap by at least <see cref="MIN_OVERLAP_FIDS"/> fids) and its dewarp
    /// tables are measured in it. Otherwise the column starts and dewarp the cameras hold are kept.
    /// </para>
    /// Camera ids run from 1; cameras 3 and 4 of a six-camera box are seen by both strips and take
    /// their own values from the left one.
    /// </summary>
    public class CalibrationStripAnalyzer
    {
        /// <summary>Fids by which the views of neighbouring cameras overlap at least.</summary>
        public const double MIN_OVERLAP_FIDS = 1.0;

        /// <summary>View columns left of the 1248-column region of interest.</summary>
        private const int ROI_MARGIN_COLUMNS = 16;

        private readonly int mNumCameras;
        private readonly int mDrawerCanvasOffsetStart;
        private readonly List<CalibrationStripFinder> mLeft;
        private readonly List<CalibrationStripFinder> mRight;
        private readonly StringBuilder mLogInfo = new StringBuilder();
        private readonly CalibrationStripDewarpCorrected[] mDewarps;

        public int[] ColumnStarts { get; }
        public double[][] DewarpColumns { get; }
        public double[][] DewarpRows { get; }
        public AffineTransform[] Rcps { get; }
        public double[] FidSpacingsInDewarpedSpace { get; }
        public RGB[] ColorGains { get; }
        public List<int> CanvasOffsets { get; private set; }

        //---------------------------------------------------------------------------------------------
        /// <summary>Full calibration: new column starts and dewarp.</summary>
        /// <param name="camStarts">Image-space row start of each camera's view.</param>
        /// <param name="drawerCanvasOffsetStart">The drawer's dot location, a column of camera 1's view.</param>
        public CalibrationStripAnalyzer(int[] camStarts, int drawerCanvasOffsetStart, List<CalibrationStripFinder> left, List<CalibrationStripFinder> right)
            : this(left, right, camStarts, drawerCanvasOffsetStart)
        {
            PlaceViews();
            for (int cam = 0; cam < mNumCameras; cam++)
            {
                mDewarps[cam] = CalibrationStripDewarpCorrected.FromFinder(GetFinder(cam + 1), new System.Drawing.Point(ColumnStarts[cam], camStarts[cam]));
            }

            Analyze();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Correction only: the cameras keep their dewarp and column starts.</summary>
        public CalibrationStripAnalyzer(int[] camStarts, int drawerCanvasOffsetStart, CalibrationStripDewarpCorrected[] dewarpCorrected, int[] colStarts,
            List<CalibrationStripFinder> left, List<CalibrationStripFinder> right)
            : this(left, right, camStarts, drawerCanvasOffsetStart)
        {
            for (int cam = 0; cam < mNumCameras; cam++)
            {
                ColumnStarts[cam] = colStarts[cam];
                mDewarps[cam] = dewarpCorrected?.ElementAtOrDefault(cam) ??
                                CalibrationStripDewarpCorrected.FromFinder(GetFinder(cam + 1), new System.Drawing.Point(colStarts[cam], camStarts[cam]));
                if (dewarpCorrected?.ElementAtOrDefault(cam) == null)
                {
                    mLogInfo.AppendLine($"Camera {cam + 1}: no stored dewarp, measured from the strip");
                }
            }

            Analyze();
        }

        //---------------------------------------------------------------------------------------------
        private CalibrationStripAnalyzer(List<CalibrationStripFinder> left, List<CalibrationStripFinder> right, int[] camStarts, int drawerCanvasOffsetStart)
        {
            mNumCameras = camStarts.Length;
            mDrawerCanvasOffsetStart = drawerCanvasOffsetStart;
            mLeft = left ?? new List<CalibrationStripFinder>();
            mRight = right;
            mDewarps = new CalibrationStripDewarpCorrected[mNumCameras];
            ColumnStarts = new int[mNumCameras];
            DewarpColumns = new double[mNumCameras][];
            DewarpRows = new double[mNumCameras][];
            Rcps = new AffineTransform[mNumCameras];
            FidSpacingsInDewarpedSpace = new double[mNumCameras];
            ColorGains = new RGB[mNumCameras];
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The finder of a camera, from the left strip when it saw it.</summary>
        private CalibrationStripFinder GetFinder(int cameraId)
        {
            int leftIndex = cameraId - CalibrationConstants.CAL_STRIP_LEFT.CameraIds[0];
            if (leftIndex >= 0 && leftIndex < mLeft.Count)
            {
                return mLeft[leftIndex];
            }

            int rightIndex = cameraId - CalibrationConstants.CAL_STRIP_RIGHT.CameraIds[0];
            if (mRight != null && rightIndex >= 0 && rightIndex < mRight.Count)
            {
                return mRight[rightIndex];
            }

            throw new ArgumentException($"No calibration strip image for camera {cameraId}");
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Views start centred on the sensor; where two neighbours of a strip leave less than the
        /// overlap between their regions of interest, both move towards each other by half the
        /// shortfall (a camera already placed by the left strip stays), kept on the sensor. Shifts
        /// are counted in fids (pattern index steps).
        /// </summary>
        private void PlaceViews()
        {
            var shifts = new double[mNumCameras];
            var strips = new List<(int[] cameraIds, List<CalibrationStripFinder> finders, int firstId)>
            {
                (CalibrationConstants.CAL_STRIP_LEFT.CameraIds.Where(id => id <= mNumCameras).ToArray(), mLeft, CalibrationConstants.CAL_STRIP_LEFT.CameraIds[0])
            };
            if (mRight != null && mRight.Count > 0)
            {
                strips.Add((CalibrationConstants.CAL_STRIP_RIGHT.CameraIds.Where(id => id <= mNumCameras).ToArray(), mRight, CalibrationConstants.CAL_STRIP_RIGHT.CameraIds[0]));
            }

            var placed = new HashSet<int>();
            foreach (var strip in strips)
            {
                // Pattern indices only compare within one strip, so each strip's own images are used.
                var alignments = strip.cameraIds.ToDictionary(id => id, id => CreateAlignment(strip.finders[id - strip.firstId]));
                for (int pass = 0; pass < 2; pass++)
                {
                    for (int i = 0; i + 1 < strip.cameraIds.Length; i++)
                    {
                        int leftId = strip.cameraIds[i], rightId = strip.cameraIds[i + 1];
                        double overlap = alignments[leftId].GetRoiRightEdgePatternIndex(shifts[leftId - 1]) -
                                         alignments[rightId].GetRoiLeftEdgePatternIndex(shifts[rightId - 1]);
                        double needed = MIN_OVERLAP_FIDS - overlap;
                        bool leftFixed = placed.Contains(leftId), rightFixed = placed.Contains(rightId);
                        if (needed <= 0 || (leftFixed && rightFixed))
                        {
                            continue;
                        }

                        double leftMove = leftFixed ? 0 : rightFixed ? needed : needed / 2;
                        shifts[leftId - 1] = ClampShift(GetFinder(leftId), alignments[leftId], shifts[leftId - 1] + leftMove);
                        shifts[rightId - 1] = ClampShift(GetFinder(rightId), alignments[rightId], shifts[rightId - 1] - (needed - leftMove));
                    }
                }

                placed.UnionWith(strip.cameraIds);
            }

            for (int cam = 0; cam < mNumCameras; cam++)
            {
                var finder = GetFinder(cam + 1);
                var alignment = CreateAlignment(finder);
                ColumnStarts[cam] = GetColumnStart(finder, alignment, shifts[cam]);
                alignment.ColumnStart = ColumnStarts[cam];
                mLogInfo.AppendLine($"Camera {cam + 1}: shift {shifts[cam].ToString("0.00", CultureInfo.InvariantCulture)} fids, column start {ColumnStarts[cam]}");
            }
        }

        //---------------------------------------------------------------------------------------------
        private static CalibrationStripHorizontalAlignmentCorrected CreateAlignment(CalibrationStripFinder finder)
        {
            return new CalibrationStripHorizontalAlignmentCorrected(finder, finder.ReferenceFid, finder.ReferencePatternIndex);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Columns per fid along the strip: the region of interest is 1248 columns wide.</summary>
        private static double GetColumnsPerFid(CalibrationStripHorizontalAlignmentCorrected alignment)
        {
            double fids = alignment.GetRoiRightEdgePatternIndex() - alignment.GetRoiLeftEdgePatternIndex();
            return Math.Abs(fids) < 1e-9 ? 1 : 1248 / fids;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Sensor column the view of a camera starts at, for a shift of its region of interest.</summary>
        private static int GetColumnStart(CalibrationStripFinder finder, CalibrationStripHorizontalAlignmentCorrected alignment, double shift)
        {
            double roiStart = shift * GetColumnsPerFid(alignment) + (finder.Resolution.Width - 1248) / 2;
            int columnStart = (int)Math.Round(roiStart) - ROI_MARGIN_COLUMNS + finder.CalImage.ColumnStart;
            return Math.Max(0, Math.Min(CalibrationConstants.SENSOR_WIDTH - CalibrationConstants.VIEW_COLUMN_COUNT, columnStart));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The shift, kept to what leaves the view on the sensor.</summary>
        private static double ClampShift(CalibrationStripFinder finder, CalibrationStripHorizontalAlignmentCorrected alignment, double shift)
        {
            double columnsPerFid = GetColumnsPerFid(alignment);
            double centred = (finder.Resolution.Width - 1248) / 2 - ROI_MARGIN_COLUMNS + finder.CalImage.ColumnStart;
            double minShift = -centred / columnsPerFid;
            double maxShift = (CalibrationConstants.SENSOR_WIDTH - CalibrationConstants.VIEW_COLUMN_COUNT - centred) / columnsPerFid;
            return Math.Max(Math.Min(minShift, maxShift), Math.Min(Math.Max(minShift, maxShift), shift));
        }

        //---------------------------------------------------------------------------------------------
        private void Analyze()
        {
            var leftCorrections = mLeft.Select(f => new CalibrationStripCorrections(f, mDewarps[f.CameraId - 1])).ToList();
            List<CalibrationStripCorrections> rightCorrections = null;
            if (mRight != null && mRight.Count > 0)
            {
                rightCorrections = mRight.Select(f => new CalibrationStripCorrections(f, mDewarps[f.CameraId - 1])).ToList();
                CalibrationStripRcpCorrectedGenerator.CalibrationStripRcpCorrecteds_TwoStrips(leftCorrections, rightCorrections);
            }
            else
            {
                CalibrationStripRcpCorrectedGenerator.CalibrationStripRcpCorrecteds_OneStrip(leftCorrections);
            }

            var rcpCorrecteds = new CalibrationStripRcpCorrected[mNumCameras];
            for (int cam = 0; cam < mNumCameras; cam++)
            {
                int cameraId = cam + 1;
                var corrections = leftCorrections.FirstOrDefault(c => c.CameraId == cameraId) ??
                                  rightCorrections?.FirstOrDefault(c => c.CameraId == cameraId) ??
                                  throw new ArgumentException($"No calibration strip image for camera {cameraId}");
                rcpCorrecteds[cam] = corrections.RcpCorrected;
                Rcps[cam] = corrections.RcpCorrected.Rcp;
                var patternToCanvas = corrections.RcpCorrected.PatternToCanvas;
                FidSpacingsInDewarpedSpace[cam] = patternToCanvas == null ? mDewarps[cam].FidSpacing :
                    Math.Sqrt(patternToCanvas.A * (double)patternToCanvas.A + patternToCanvas.C * (double)patternToCanvas.C);
                DewarpColumns[cam] = mDewarps[cam].DewarpColumns;
                DewarpRows[cam] = mDewarps[cam].DewarpRows;
                ColorGains[cam] = GetColorGains(corrections.Finder);
            }

            CanvasOffsets = CalibrationStripCanvasOffsetsGenerator.GetCanvasOffsets(rcpCorrecteds, mDrawerCanvasOffsetStart, FidSpacingsInDewarpedSpace[0]);
        }

        //---------------------------------------------------------------------------------------------
        private RGB GetColorGains(CalibrationStripFinder finder)
        {
            try
            {
                var whiteBalance = new CalibrationStripWhiteBalance(finder);
                mLogInfo.AppendLine($"Camera {finder.CameraId} white balance: {whiteBalance.LogInfo()}");
                return whiteBalance.ColorGains;
            }
            catch (Exception e)
            {
                // A strip without usable colour samples keeps the camera's gains.
                Log.Write(Log.Type.Warning, $"Camera {finder.CameraId}: no white balance from the strip: {e.Message}");
                return new RGB(finder.CalImage.RedGainAnalog & 0x3F, finder.CalImage.GreenGainAnalog & 0x3F, finder.CalImage.BlueGainAnalog & 0x3F);
            }
        }

        //---------------------------------------------------------------------------------------------
        public string LogInfo()
        {
            var sb = new StringBuilder(mLogInfo.ToString());
            for (int cam = 0; cam < mNumCameras; cam++)
            {
                sb.AppendLine($"Camera {cam + 1}: {nameof(ColumnStarts)}={ColumnStarts[cam]}; " +
                              $"FidSpacing={FidSpacingsInDewarpedSpace[cam].ToString("0.000", CultureInfo.InvariantCulture)}; " +
                              $"Rcp={Rcps[cam]?.LogInfo()}; Gains={ColorGains[cam]?.LogInfo()}");
            }

            sb.AppendLine($"{nameof(CanvasOffsets)}: {string.Join(",", CanvasOffsets ?? new List<int>())}");
            return sb.ToString();
        }
    }
}
