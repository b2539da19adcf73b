/*
 * Maps image x coordinates to fractional positions in a calibration strip's fiducial pattern. It
 * measures the strip's tilt from the finder's segments, shortens the fiducial spacing by the
 * cosine of that tilt, and counts spacings from one reference fiducial whose pattern index is
 * known.
 */
using System;
using System.Linq;

namespace ToolControlDevice.Hardware.Toolbox.Camera_Calibration
{
    public class CalibrationStripHorizontalAlignmentCorrected
    {
        public int ColumnStart;

        private CalibrationStripFinder mFinder;
        private FidCandidate mReferenceFidCalibrationRaw;
        private int mReferenceFidPatternIndex;
        private double mAdjustedFidSpacing;

        public CalibrationStripHorizontalAlignmentCorrected(CalibrationStripFinder finder, FidCandidate referenceFidCalibrationRaw,
            int referenceFidPatternIndex, int columnStartOverride = -1)
        {
            mFinder = finder;
            // Stored as given, -1 when no override is passed; nothing in this class changes it.
            ColumnStart = columnStartOverride;
            mReferenceFidCalibrationRaw = referenceFidCalibrationRaw;
            mReferenceFidPatternIndex = referenceFidPatternIndex;
            mAdjustedFidSpacing = finder.FidSpacing * Math.Cos(FindUncorrectedStripAngle());
        }

        private double FindUncorrectedStripAngle()
        {
            // The first and last segments with value 31 give, for fiducials 0 to 4, the angle in
            // radians between matching centres, and these five angles are averaged. With no such
            // segment, First and Last throw. With only one, every difference is zero and the angle
            // is 0.
            var fullCol = mFinder.CalibrationStripSegment.Where(s => s.Value == 31);
            var angleSum = 0.0;
            for (int i = 0; i < 5; i++)
            {
                var diff0 = fullCol.Last().Fids[i].Center;
                var diff1 = fullCol.First().Fids[i].Center;
                var yDiff = diff0.Y - diff1.Y;
                var xDiff = diff0.X - diff1.X;
                angleSum += Math.Atan2(yDiff, xDiff);
            }
            return angleSum / 5;
        }

        #region split-off camera adjusments

        public double GetRoiLeftEdgePatternIndex(double shift = 0.0)
        {
            // The two edges are 1248 pixels apart and centred on the image width; shift moves both
            // by that many adjusted fiducial spacings.
            return GetPatternIndexAt((int)Math.Round(shift * mAdjustedFidSpacing +
                (mFinder.Resolution.Width - 1248) / 2));
        }

        public double GetRoiRightEdgePatternIndex(double shift = 0.0)
        {
            return GetPatternIndexAt((int)Math.Round(shift * mAdjustedFidSpacing +
                (mFinder.Resolution.Width + 1248) / 2));
        }

        private double GetPatternIndexAt(int x)
        {
            // Example: reference index 10 at X = 600, spacing 40 and x = 500 give 10 - 100 / 40 =
            // 7.5.
            return mReferenceFidPatternIndex - (mReferenceFidCalibrationRaw.Center.X - x) / mAdjustedFidSpacing;
        }

        #endregion
    }
}
