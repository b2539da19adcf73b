using System;
using System.Collections.Generic;
using System.Linq;
using ToolControlSystem;
using ToolControlSystem.Enums;
using static ToolControlDevice.Hardware.CameraBoard.CameraCalibrationData;

namespace ToolControlDevice.Hardware.Toolbox.Camera_Calibration
{
    /// <summary>
    /// What one camera saw of one calibration strip, ready for its rotation correction: for every
    /// decoded dot, its dewarped image-space position and its place on the strip (pattern index,
    /// row). <see cref="PatternFit"/> is the least-squares affine map from the first to the second.
    /// <para>
    /// The strip's first camera sets the canvas (<see cref="CreateRcp()"/>): strip positions land
    /// one canvas fid spacing (that camera's dewarped spacing) apart, level, placed so that camera's
    /// view centre keeps its dewarped place. The other cameras of the strip use the same strip to
    /// canvas map (<see cref="CreateRcp(CalibrationStripRcpCorrected)"/>). A second strip is tied to
    /// the first through a camera that saw both (<see cref="CreateRcp(CalibrationStripRcpCorrected, CalibrationStripRcpCorrected)"/>).
    /// </para>
    /// </summary>
    public class CalibrationStripCorrections
    {
        private const int MIN_MATCHES = 3;

        private readonly List<(double x, double y, double patternX, double patternY)> mMatches =
            new List<(double, double, double, double)>();

        public int CameraId { get; }

        public CalibrationStripFinder Finder { get; }

        public CalibrationStripDewarpCorrected DewarpCorrected { get; }

        /// <summary>Dewarped image space to strip positions; null with too few dots.</summary>
        public AffineTransform PatternFit { get; }

        /// <summary>The mapping made by the last CreateRcp.</summary>
        public CalibrationStripRcpCorrected RcpCorrected { get; private set; }

        //---------------------------------------------------------------------------------------------
        public CalibrationStripCorrections(CalibrationStripFinder finder, CalibrationStripDewarpCorrected dewarpCorrected)
        {
            Finder = finder;
            CameraId = finder.CameraId;
            DewarpCorrected = dewarpCorrected;
            var origin = finder.CalImage.Origin;
            foreach (var column in finder.CalibrationStripSegment.Where(c => c.PatternIndex >= 0))
            {
                for (int i = 0; i < column.Fids.Count; i++)
                {
                    var dewarped = dewarpCorrected.Dewarp(column.Fids[i].Center.X + origin.X, column.Fids[i].Center.Y + origin.Y);
                    mMatches.Add((dewarped.X, dewarped.Y, column.PatternIndex, column.Rows[i]));
                }
            }

            PatternFit = mMatches.Count >= MIN_MATCHES ? FitAffine(mMatches) : null;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The first camera of a strip: it defines the canvas.</summary>
        public CalibrationStripRcpCorrected CreateRcp()
        {
            var fit = RequirePatternFit();
            var patternToImage = fit.Inverse();
            // The canvas spacing is the camera's own: the length of one pattern step in its
            // dewarped image.
            double spacing = Math.Sqrt(patternToImage.A * (double)patternToImage.A + patternToImage.C * (double)patternToImage.C);
            double centerX = DewarpCorrected.ViewOrigin.X + CalibrationConstants.VIEW_COLUMN_COUNT / 2.0;
            double centerY = DewarpCorrected.ViewOrigin.Y + CalibrationConstants.VIEW_ROW_COUNT / 2.0;
            var center = fit.Apply(centerX, centerY);
            var patternToCanvas = new AffineTransform((float)spacing, 0, 0, (float)spacing,
                (float)(centerX - spacing * center.X), (float)(centerY - spacing * center.Y));
            return Store(patternToCanvas);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Another camera of the strip whose first camera made <paramref name="reference"/>.</summary>
        public CalibrationStripRcpCorrected CreateRcp(CalibrationStripRcpCorrected reference)
        {
            return Store(RequireCanvas(reference));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// A camera of a second strip: <paramref name="reference"/> is that strip's first camera,
        /// <paramref name="pad"/> the same camera's mapping from the first strip, which carries the
        /// second strip over onto the first strip's canvas.
        /// </summary>
        public CalibrationStripRcpCorrected CreateRcp(CalibrationStripRcpCorrected reference, CalibrationStripRcpCorrected pad)
        {
            var strip2ToCanvas = pad.Rcp.After(reference.Rcp.Inverse()).After(RequireCanvas(reference));
            return Store(strip2ToCanvas);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>A rotation correction given from outside (e.g. the one the camera already holds).</summary>
        public CalibrationStripRcpCorrected CreateRcp(AffineTransform rcpOverride)
        {
            RcpCorrected = new CalibrationStripRcpCorrected(DewarpCorrected, new AffineTransform(rcpOverride));
            if (PatternFit != null)
            {
                RcpCorrected.PatternToCanvas = RcpCorrected.Rcp.After(PatternFit.Inverse());
            }

            return RcpCorrected;
        }

        //---------------------------------------------------------------------------------------------
        private CalibrationStripRcpCorrected Store(AffineTransform patternToCanvas)
        {
            var rcp = patternToCanvas.After(RequirePatternFit());
            RcpCorrected = new CalibrationStripRcpCorrected(DewarpCorrected, rcp) { PatternToCanvas = patternToCanvas };
            return RcpCorrected;
        }

        //---------------------------------------------------------------------------------------------
        private AffineTransform RequirePatternFit()
        {
            return PatternFit ?? throw new ToolControlException(new ConditionInfo(ConditionCodes.CameraFidNotFound, ConditionLocations.CalibrationStrip,
                $"camera {CameraId}: {mMatches.Count} strip dots"));
        }

        //---------------------------------------------------------------------------------------------
        private static AffineTransform RequireCanvas(CalibrationStripRcpCorrected reference)
        {
            return reference?.PatternToCanvas ?? throw new ToolControlException(new ConditionInfo(ConditionCodes.ProcessingFailure, ConditionLocations.CalibrationStrip,
                "reference camera has no strip mapping"));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Least-squares affine map from (x, y) to (patternX, patternY).</summary>
        internal static AffineTransform FitAffine(IList<(double x, double y, double patternX, double patternY)> matches)
        {
            // Centred coordinates keep the normal equations well conditioned.
            double meanX = matches.Average(m => m.x), meanY = matches.Average(m => m.y);
            double meanPx = matches.Average(m => m.patternX), meanPy = matches.Average(m => m.patternY);
            double sxx = 0, sxy = 0, syy = 0, sPxX = 0, sPxY = 0, sPyX = 0, sPyY = 0;
            foreach (var m in matches)
            {
                double x = m.x - meanX, y = m.y - meanY, px = m.patternX - meanPx, py = m.patternY - meanPy;
                sxx += x * x;
                sxy += x * y;
                syy += y * y;
                sPxX += px * x;
                sPxY += px * y;
                sPyX += py * x;
                sPyY += py * y;
            }

            double determinant = sxx * syy - sxy * sxy;
            if (Math.Abs(determinant) < 1e-9)
            {
                throw new ToolControlException(new ConditionInfo(ConditionCodes.CameraFidNotFound, ConditionLocations.CalibrationStrip,
                    "strip dots lie on one line"));
            }

            double a = (sPxX * syy - sPxY * sxy) / determinant;
            double b = (sPxY * sxx - sPxX * sxy) / determinant;
            double c = (sPyX * syy - sPyY * sxy) / determinant;
            double d = (sPyY * sxx - sPyX * sxy) / determinant;
            return new AffineTransform((float)a, (float)b, (float)c, (float)d,
                (float)(meanPx - a * meanX - b * meanY), (float)(meanPy - c * meanX - d * meanY));
        }
    }
}
