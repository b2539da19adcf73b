using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using ToolControlDevice.Hardware.Commands;
using ToolControlSystem.LocalizedText;

namespace ToolControlDevice.Hardware.Toolbox.Camera_Calibration
{
    /// <summary>
    /// One dot column of the calibration strip as a camera sees it: its dots top to bottom, the
    /// strip row of each, the value the printed rows make (bit 0 = top row) and, once the strip's
    /// code has been read, its pattern index along the strip (-1 before).
    /// </summary>
    public class CalibrationStripColumn
    {
        public List<FidCandidate> Fids { get; } = new List<FidCandidate>();
        public List<int> Rows { get; } = new List<int>();
        public int Value { get; private set; }
        public int PatternIndex { get; set; } = -1;

        /// <summary>Mean column of the dots (raw image pixels).</summary>
        public double X => Fids.Count == 0 ? 0 : Fids.Average(f => f.Center.X);

        public bool IsFull => Value == CalibrationConstants.Fid.FULL_COLUMN_VALUE;

        public void Add(FidCandidate fid, int row)
        {
            Fids.Add(fid);
            Rows.Add(row);
            Value |= 1 << row;
        }
    }

    //---------------------------------------------------------------------------------------------
    /// <summary>
    /// Finds the calibration strip in a raw calibration image: its dots, grouped into dot columns
    /// with their strip rows (<see cref="CalibrationStripSegment"/>), the fid spacing the camera
    /// sees, and the pattern index of every column read from the strip's code (see
    /// <see cref="CalibrationConstants.Fid"/>). The search runs in the constructor.
    /// Valid when enough columns were found and decoded, the code read agrees with the strip's
    /// pattern and the spacing is near the one expected at the drawer. A camera at the end of a
    /// strip sees only part of it and needs fewer columns.
    /// </summary>
    public class CalibrationStripFinder : IFinder
    {
        private const int MIN_COLUMNS = 8;
        private const int MIN_COLUMNS_AT_STRIP_END = 4;
        private const double MAX_SPACING_DEVIATION = 0.2;
        private const double SPACING_WARNING_DEVIATION = 0.1;
        private const double MIN_CODE_AGREEMENT = 0.8;
        private const double MAX_ROW_RESIDUAL = 0.35;

        private static readonly Color FULL_COLUMN_COLOR = Color.LimeGreen;
        private static readonly Color CODE_COLUMN_COLOR = Color.Gold;
        private static readonly Color REJECTED_COLOR = Color.Red;
        private static readonly Color REFERENCE_COLOR = Color.DodgerBlue;

        private readonly double mApproximateFidSpacing;
        private readonly bool mIsStripEnd;
        private readonly List<FidCandidate> mAllDots;
        private readonly double mContrast;
        private double mCodeAgreement;
        private int[] mImageData;
        private string mInvalidReason;
        private List<string> mDetailDisplays;

        public CalibrationImage CalImage { get; }

        public int CameraId => CalImage.CameraId;

        public Size Resolution => CalImage.Resolution;

        /// <summary>The strip's dot columns, left to right.</summary>
        public List<CalibrationStripColumn> CalibrationStripSegment { get; } = new List<CalibrationStripColumn>();

        /// <summary>Measured fid spacing along the strip (raw pixels).</summary>
        public double FidSpacing { get; private set; }

        /// <summary>Measured fid spacing across the strip, between the rows of full columns.</summary>
        public double RowSpacing { get; private set; }

        /// <summary>Top dot of the decoded full column nearest the image centre.</summary>
        public FidCandidate ReferenceFid { get; private set; }

        public int ReferencePatternIndex { get; private set; } = -1;

        public bool IsValid { get; private set; }

        public string VerifiedSummary { get; private set; }

        //---------------------------------------------------------------------------------------------
        public CalibrationStripFinder(CalibrationImage calImage, double approximateFidSpacing, bool isFirstCameraInStrip = false, bool isLastCameraInStrip = false)
        {
            CalImage = calImage;
            mApproximateFidSpacing = approximateFidSpacing;
            mIsStripEnd = isFirstCameraInStrip || isLastCameraInStrip;
            FidSpacing = approximateFidSpacing;
            mAllDots = FidDetector.FindDots(calImage, approximateFidSpacing, out mContrast);
            Find();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Colours of the dots in the image, with what they mean.</summary>
        public static List<(string, Color)> GetDotColorLegend()
        {
            return new List<(string, Color)>
            {
                (GUIStrings.Valid, FULL_COLUMN_COLOR),
                (GUIStrings.Found, CODE_COLUMN_COLOR),
                (GUIStrings.Invalid, REJECTED_COLOR),
                (GUIStrings.Expected, REFERENCE_COLOR),
            };
        }

        //---------------------------------------------------------------------------------------------
        private void Find()
        {
            if (mContrast < FidDetector.MIN_CONTRAST)
            {
                mInvalidReason = $"contrast {mContrast:0}";
                return;
            }

            var columns = GroupIntoColumns(mAllDots.OrderBy(d => d.Center.X).ToList());
            var fullColumns = columns.Where(c => c.Count == CalibrationConstants.Fid.ROWS_PER_COLUMN && IsEvenlySpaced(c)).ToList();
            if (fullColumns.Count == 0)
            {
                mInvalidReason = "no full column";
                return;
            }

            RowSpacing = Median(fullColumns.SelectMany(c => c.Zip(c.Skip(1), (a, b) => b.Center.Y - a.Center.Y)));
            // The top row runs along a line through the top dots of the full columns, so a tilted
            // strip still gets its rows right.
            FitLine(fullColumns.Select(c => (c.Average(f => f.Center.X), c[0].Center.Y)).ToList(), out double topSlope, out double topIntercept);

            foreach (var group in columns)
            {
                double x = group.Average(f => f.Center.X);
                double topY = topSlope * x + topIntercept;
                var column = new CalibrationStripColumn();
                foreach (var fid in group)
                {
                    double rowPosition = (fid.Center.Y - topY) / RowSpacing;
                    int row = (int)Math.Round(rowPosition);
                    if (row >= 0 && row < CalibrationConstants.Fid.ROWS_PER_COLUMN && Math.Abs(rowPosition - row) <= MAX_ROW_RESIDUAL &&
                        !column.Rows.Contains(row))
                    {
                        column.Add(fid, row);
                    }
                }

                if (column.Fids.Count > 0)
                {
                    CalibrationStripSegment.Add(column);
                }
            }

            FidSpacing = MeasureColumnSpacing();
            DecodePatternIndices();
            Validate();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Dots whose columns lie within half a spacing of a column's mean join it; each column top to bottom.</summary>
        private List<List<FidCandidate>> GroupIntoColumns(List<FidCandidate> dotsByX)
        {
            var columns = new List<List<FidCandidate>>();
            foreach (var dot in dotsByX)
            {
                var last = columns.LastOrDefault();
                if (last != null && dot.Center.X - last.Average(f => f.Center.X) <= mApproximateFidSpacing / 2)
                {
                    last.Add(dot);
                }
                else
                {
                    columns.Add(new List<FidCandidate> { dot });
                }
            }

            return columns.Select(c => c.OrderBy(f => f.Center.Y).ToList()).ToList();
        }

        //---------------------------------------------------------------------------------------------
        private bool IsEvenlySpaced(List<FidCandidate> column)
        {
            return column.Zip(column.Skip(1), (a, b) => b.Center.Y - a.Center.Y)
                         .All(d => Math.Abs(d - mApproximateFidSpacing) <= mApproximateFidSpacing * 0.25);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Median distance per pattern step between neighbouring columns.</summary>
        private double MeasureColumnSpacing()
        {
            var steps = new List<double>();
            for (int i = 1; i < CalibrationStripSegment.Count; i++)
            {
                double dx = CalibrationStripSegment[i].X - CalibrationStripSegment[i - 1].X;
                int stepCount = (int)Math.Round(dx / mApproximateFidSpacing);
                if (stepCount >= 1)
                {
                    steps.Add(dx / stepCount);
                }
            }

            return steps.Count > 0 ? Median(steps) : mApproximateFidSpacing;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// A full column followed one spacing later by a block number column gives its pattern
        /// index; the decoded full column nearest the centre numbers all the others, and the share
        /// of columns whose value matches the pattern there says whether the reading holds.
        /// </summary>
        private void DecodePatternIndices()
        {
            var anchors = new List<(CalibrationStripColumn column, int patternIndex)>();
            for (int i = 0; i + 1 < CalibrationStripSegment.Count; i++)
            {
                var column = CalibrationStripSegment[i];
                var next = CalibrationStripSegment[i + 1];
                if (column.IsFull && Math.Abs(next.X - column.X - FidSpacing) <= FidSpacing / 2 &&
                    next.Value >= 1 && next.Value <= CalibrationConstants.Fid.MAX_BLOCK_NUMBER + 1)
                {
                    anchors.Add((column, (next.Value - 1) * CalibrationConstants.Fid.COLUMNS_PER_BLOCK));
                }
            }

            if (anchors.Count == 0)
            {
                mInvalidReason = "strip code not found";
                return;
            }

            double centerX = Resolution.Width / 2.0;
            var reference = anchors.OrderBy(a => Math.Abs(a.column.X - centerX)).First();
            foreach (var column in CalibrationStripSegment)
            {
                column.PatternIndex = reference.patternIndex + (int)Math.Round((column.X - reference.column.X) / FidSpacing);
            }

            ReferenceFid = reference.column.Fids[0];
            ReferencePatternIndex = reference.patternIndex;
            var decoded = CalibrationStripSegment.Where(c => c.PatternIndex >= 0).ToList();
            mCodeAgreement = decoded.Count == 0 ? 0 :
                decoded.Count(c => c.Value == CalibrationConstants.Fid.GetColumnValue(c.PatternIndex)) / (double)decoded.Count;
        }

        //---------------------------------------------------------------------------------------------
        private void Validate()
        {
            if (mInvalidReason != null)
            {
                return;
            }

            int minColumns = mIsStripEnd ? MIN_COLUMNS_AT_STRIP_END : MIN_COLUMNS;
            int decodedColumns = CalibrationStripSegment.Count(c => c.PatternIndex >= 0);
            double deviation = Math.Abs(FidSpacing - mApproximateFidSpacing) / mApproximateFidSpacing;
            if (decodedColumns < minColumns)
            {
                mInvalidReason = $"{decodedColumns} columns";
            }
            else if (mCodeAgreement < MIN_CODE_AGREEMENT)
            {
                mInvalidReason = $"code agreement {mCodeAgreement:P0}";
            }
            else if (deviation > MAX_SPACING_DEVIATION)
            {
                mInvalidReason = $"spacing {FidSpacing:0.0} / {mApproximateFidSpacing:0.0}";
            }
            else
            {
                IsValid = true;
                if (deviation > SPACING_WARNING_DEVIATION)
                {
                    VerifiedSummary = $"↔{FidSpacing.ToString("0.0", CultureInfo.InvariantCulture)}/{mApproximateFidSpacing.ToString("0.0", CultureInfo.InvariantCulture)}";
                }
            }
        }

        //---------------------------------------------------------------------------------------------
        public int[] ImageData
        {
            get
            {
                if (mImageData == null)
                {
                    CreateImageData();
                }

                return mImageData;
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The debayered image with every dot ringed in the colour of what it is.</summary>
        private void CreateImageData()
        {
            mImageData = new CalibrationImageDebayered(CalImage).ImageData;
            var onStrip = new HashSet<FidCandidate>(CalibrationStripSegment.SelectMany(c => c.Fids));
            foreach (var dot in mAllDots.Where(d => !onStrip.Contains(d)))
            {
                MarkDot(mImageData, Resolution, dot, REJECTED_COLOR);
            }

            foreach (var column in CalibrationStripSegment)
            {
                foreach (var dot in column.Fids)
                {
                    MarkDot(mImageData, Resolution, dot, dot == ReferenceFid ? REFERENCE_COLOR : column.IsFull ? FULL_COLUMN_COLOR : CODE_COLUMN_COLOR);
                }
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Draws a ring just outside the dot.</summary>
        internal static void MarkDot(int[] pixels, Size resolution, FidCandidate dot, Color color)
        {
            int rgb = (color.R << 16) | (color.G << 8) | color.B;
            double radius = dot.Radius + 2;
            int steps = Math.Max(16, (int)(radius * 8));
            for (int i = 0; i < steps; i++)
            {
                double angle = 2 * Math.PI * i / steps;
                int x = (int)Math.Round(dot.Center.X + radius * Math.Cos(angle));
                int y = (int)Math.Round(dot.Center.Y + radius * Math.Sin(angle));
                if (x >= 0 && y >= 0 && x < resolution.Width && y < resolution.Height && y * resolution.Width + x < pixels.Length)
                {
                    pixels[y * resolution.Width + x] = rgb;
                }
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Made once; the camera view may add its own lines.</summary>
        public List<string> DetailDisplays => mDetailDisplays ?? (mDetailDisplays = new List<string>
        {
            $"⦿{CalibrationStripSegment.Count(c => c.PatternIndex >= 0)}",
            $"↔{FidSpacing.ToString("0.0", CultureInfo.InvariantCulture)}",
            IsValid ? GUIStrings.Valid : mInvalidReason ?? GUIStrings.Invalid,
        });

        //---------------------------------------------------------------------------------------------
        public string LogInfo()
        {
            var sb = new StringBuilder();
            sb.Append($"{nameof(IsValid)}: {IsValid}; ");
            if (mInvalidReason != null)
            {
                sb.Append($"Reason: {mInvalidReason}; ");
            }

            sb.Append($"Dots: {mAllDots.Count}; Contrast: {mContrast:0}; Columns: {CalibrationStripSegment.Count}; ");
            sb.Append($"{nameof(FidSpacing)}: {FidSpacing:0.000}; {nameof(RowSpacing)}: {RowSpacing:0.000}; ");
            sb.Append($"Code agreement: {mCodeAgreement:P0}; Reference: {ReferenceFid?.LogInfo()} #{ReferencePatternIndex}; ");
            sb.Append("CalImage: " + CalImage.LogInfo());
            return sb.ToString();
        }

        //---------------------------------------------------------------------------------------------
        internal static double Median(IEnumerable<double> values)
        {
            var sorted = values.OrderBy(v => v).ToList();
            if (sorted.Count == 0)
            {
                return 0;
            }

            int middle = sorted.Count / 2;
            return sorted.Count % 2 == 1 ? sorted[middle] : (sorted[middle - 1] + sorted[middle]) / 2;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Least-squares line y = slope x + intercept; one point gives a flat line.</summary>
        internal static void FitLine(IList<(double x, double y)> points, out double slope, out double intercept)
        {
            double meanX = points.Average(p => p.x);
            double meanY = points.Average(p => p.y);
            double sxx = points.Sum(p => (p.x - meanX) * (p.x - meanX));
            double sxy = points.Sum(p => (p.x - meanX) * (p.y - meanY));
            slope = sxx > 1e-9 ? sxy / sxx : 0;
            intercept = meanY - slope * meanX;
        }
    }
}
