using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ToolControlDevice.Hardware.Toolbox.Camera_Calibration
{
    /// <summary>
    /// The lens correction (dewarp) of one camera: the view positions of the calibration strip's
    /// fid columns (<see cref="DewarpColumns"/>) and fid rows (<see cref="DewarpRows"/>), each
    /// averaged over the strip, which in a distortion-free view would be one fid spacing apart.
    /// A point is dewarped by mapping its column and its row, each piecewise linearly, onto evenly
    /// spaced positions; past the ends the end steps continue. Positions in the tables are
    /// relative to the camera's view origin (column start, image-space row start), so a point is
    /// given and returned in image space.
    /// </summary>
    public class CalibrationStripDewarpCorrected
    {
        public int CameraId { get; }

        /// <summary>Fid column positions, left to right (view columns).</summary>
        public double[] DewarpColumns { get; }

        /// <summary>Fid row positions, top to bottom (view rows).</summary>
        public double[] DewarpRows { get; }

        /// <summary>The view origin in image space: column start and image-space row start.</summary>
        public System.Drawing.Point ViewOrigin { get; }

        /// <summary>Even spacing of the dewarped columns (0 with fewer than two columns).</summary>
        public double FidSpacing => GetSpacing(DewarpColumns);

        public CalibrationStripDewarpCorrected(int cameraId, double[] dataX, double[] dataY, System.Drawing.Point viewOrigin)
        {
            CameraId = cameraId;
            DewarpColumns = (dataX ?? new double[0]).ToArray();
            DewarpRows = (dataY ?? new double[0]).ToArray();
            ViewOrigin = viewOrigin;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The dewarp tables a calibration strip gives: one position per pattern index between the
        /// first and last column found (gaps filled in linearly) and the mean height of each row.
        /// </summary>
        public static CalibrationStripDewarpCorrected FromFinder(CalibrationStripFinder finder, System.Drawing.Point viewOrigin)
        {
            var origin = finder.CalImage.Origin;
            var columns = finder.CalibrationStripSegment.Where(c => c.PatternIndex >= 0)
                                .GroupBy(c => c.PatternIndex)
                                .ToDictionary(g => g.Key, g => g.Average(c => c.X) + origin.X - viewOrigin.X);
            var xTable = new List<double>();
            if (columns.Count > 0)
            {
                int first = columns.Keys.Min();
                int last = columns.Keys.Max();
                for (int index = first; index <= last; index++)
                {
                    xTable.Add(columns.TryGetValue(index, out double x) ? x : Interpolate(columns, index));
                }
            }

            var rowPositions = new Dictionary<int, double>();
            for (int row = 0; row < CalibrationConstants.Fid.ROWS_PER_COLUMN; row++)
            {
                var ys = finder.CalibrationStripSegment.SelectMany(c => c.Fids.Where((f, i) => c.Rows[i] == row)).Select(f => f.Center.Y).ToList();
                if (ys.Count > 0)
                {
                    rowPositions[row] = ys.Average() + origin.Y - viewOrigin.Y;
                }
            }

            var yTable = new List<double>();
            if (rowPositions.Count > 0)
            {
                for (int row = 0; row < CalibrationConstants.Fid.ROWS_PER_COLUMN; row++)
                {
                    yTable.Add(rowPositions.TryGetValue(row, out double y) ? y :
                        rowPositions.Count == 1 ? rowPositions.Values.First() + (row - rowPositions.Keys.First()) * finder.RowSpacing : Interpolate(rowPositions, row));
                }
            }

            return new CalibrationStripDewarpCorrected(finder.CameraId, xTable.ToArray(), yTable.ToArray(), viewOrigin);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Linear inter- or extrapolation between the nearest known entries.</summary>
        private static double Interpolate(Dictionary<int, double> known, int index)
        {
            var below = known.Keys.Where(k => k < index).DefaultIfEmpty(int.MinValue).Max();
            var above = known.Keys.Where(k => k > index).DefaultIfEmpty(int.MaxValue).Min();
            if (below == int.MinValue)
            {
                below = above;
                above = known.Keys.Where(k => k > below).Min();
            }
            else if (above == int.MaxValue)
            {
                above = below;
                below = known.Keys.Where(k => k < above).Max();
            }

            double step = (known[above] - known[below]) / (above - below);
            return known[below] + (index - below) * step;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The dewarped position (image space) of an image-space point.</summary>
        public (double X, double Y) Dewarp(double imageX, double imageY)
        {
            return (MapToEven(DewarpColumns, imageX - ViewOrigin.X) + ViewOrigin.X,
                    MapToEven(DewarpRows, imageY - ViewOrigin.Y) + ViewOrigin.Y);
        }

        //---------------------------------------------------------------------------------------------
        private static double GetSpacing(double[] knots)
        {
            return knots.Length < 2 ? 0 : (knots[knots.Length - 1] - knots[0]) / (knots.Length - 1);
        }

        //---------------------------------------------------------------------------------------------
        private static double MapToEven(double[] knots, double value)
        {
            int n = knots.Length;
            if (n < 2)
            {
                return value;
            }

            double spacing = GetSpacing(knots);
            int segment;
            if (value <= knots[0])
            {
                segment = 0;
            }
            else if (value >= knots[n - 1])
            {
                segment = n - 2;
            }
            else
            {
                segment = 0;
                while (segment < n - 2 && value >= knots[segment + 1])
                {
                    segment++;
                }
            }

            double width = knots[segment + 1] - knots[segment];
            double fraction = Math.Abs(width) < 1e-9 ? 0 : (value - knots[segment]) / width;
            return knots[0] + spacing * (segment + fraction);
        }

        //---------------------------------------------------------------------------------------------
        public string LogInfo()
        {
            var sb = new StringBuilder();
            sb.AppendLine($"{nameof(CameraId)}: {CameraId}; {nameof(ViewOrigin)}: {ViewOrigin}; {nameof(FidSpacing)}: {FidSpacing.ToString("0.000", CultureInfo.InvariantCulture)}");
            sb.AppendLine($"{nameof(DewarpColumns)}: {string.Join(",", DewarpColumns.Select(v => v.ToString("0.0", CultureInfo.InvariantCulture)))}");
            sb.AppendLine($"{nameof(DewarpRows)}: {string.Join(",", DewarpRows.Select(v => v.ToString("0.0", CultureInfo.InvariantCulture)))}");
            return sb.ToString();
        }
    }
}
