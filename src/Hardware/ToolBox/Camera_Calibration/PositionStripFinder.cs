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
    /// Finds the position strip in a raw calibration image: the longest row of dots one fid
    /// spacing apart. Its centre column (<see cref="CenterXInCalibrationRawSpace"/>) is where the
    /// drawer's dot location lies. The search runs in the constructor; a check the caller makes
    /// afterwards can still reject the strip (<see cref="Reject"/>).
    /// </summary>
    public class PositionStripFinder : IFinder
    {
        private const int MIN_DOTS = 3;
        private const double MAX_STEP_DEVIATION = 0.25;

        private static readonly Color STRIP_COLOR = Color.LimeGreen;
        private static readonly Color OTHER_COLOR = Color.Red;
        private static readonly Color CENTER_COLOR = Color.Gold;

        private readonly double mFidSpacing;
        private readonly List<FidCandidate> mAllDots;
        private readonly List<FidCandidate> mStripDots = new List<FidCandidate>();
        private readonly double mContrast;
        private int[] mImageData;
        private string mInvalidReason;

        public CalibrationImage CalImage { get; }

        public int CameraId => CalImage.CameraId;

        public Size Resolution => CalImage.Resolution;

        /// <summary>Centre column of the strip in the raw image.</summary>
        public int CenterXInCalibrationRawSpace { get; private set; }

        public bool IsValid => mInvalidReason == null;

        public string VerifiedSummary { get; private set; }

        //---------------------------------------------------------------------------------------------
        public PositionStripFinder(CalibrationImage calImage, double fidSpacing)
        {
            CalImage = calImage;
            mFidSpacing = fidSpacing;
            mAllDots = FidDetector.FindDots(calImage, fidSpacing, out mContrast);
            Find();
        }

        //---------------------------------------------------------------------------------------------
        public static List<(string, Color)> GetDotColorLegend()
        {
            return new List<(string, Color)>
            {
                (GUIStrings.PositionStrip, STRIP_COLOR),
                (GUIStrings.Other, OTHER_COLOR),
                (GUIStrings.Current, CENTER_COLOR),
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

            // Dots within half a spacing of a row's mean height form the row; within a row, runs
            // of dots one spacing apart form candidate strips.
            var rows = new List<List<FidCandidate>>();
            foreach (var dot in mAllDots.OrderBy(d => d.Center.Y))
            {
                var row = rows.LastOrDefault();
                if (row != null && dot.Center.Y - row.Average(d => d.Center.Y) <= mFidSpacing / 2)
                {
                    row.Add(dot);
                }
                else
                {
                    rows.Add(new List<FidCandidate> { dot });
                }
            }

            foreach (var row in rows)
            {
                var run = new List<FidCandidate>();
                foreach (var dot in row.OrderBy(d => d.Center.X))
                {
                    if (run.Count > 0 && Math.Abs(dot.Center.X - run.Last().Center.X - mFidSpacing) > mFidSpacing * MAX_STEP_DEVIATION)
                    {
                        KeepLongest(run);
                        run = new List<FidCandidate>();
                    }

                    run.Add(dot);
                }

                KeepLongest(run);
            }

            if (mStripDots.Count < MIN_DOTS)
            {
                mInvalidReason = $"{mStripDots.Count} dots";
                return;
            }

            CenterXInCalibrationRawSpace = (int)Math.Round((mStripDots.First().Center.X + mStripDots.Last().Center.X) / 2);
        }

        //---------------------------------------------------------------------------------------------
        private void KeepLongest(List<FidCandidate> run)
        {
            if (run.Count > mStripDots.Count)
            {
                mStripDots.Clear();
                mStripDots.AddRange(run);
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Makes the finder invalid, with the reason shown to the user.</summary>
        public void Reject(string reason)
        {
            mInvalidReason = reason;
            VerifiedSummary = reason;
        }

        //---------------------------------------------------------------------------------------------
        public int[] ImageData
        {
            get
            {
                if (mImageData == null)
                {
                    mImageData = new CalibrationImageDebayered(CalImage).ImageData;
                    foreach (var dot in mAllDots)
                    {
                        CalibrationStripFinder.MarkDot(mImageData, Resolution, dot, mStripDots.Contains(dot) ? STRIP_COLOR : OTHER_COLOR);
                    }

                    if (mStripDots.Count >= MIN_DOTS)
                    {
                        ToolControlGUI.Shared.Images.ImageIndicatorExtensions.AddColumnIndicator(mImageData, Resolution, CenterXInCalibrationRawSpace, CENTER_COLOR, 2);
                    }
                }

                return mImageData;
            }
        }

        //---------------------------------------------------------------------------------------------
        public List<string> DetailDisplays => new List<string>
        {
            $"⦿{mStripDots.Count}",
            $"⇹{CenterXInCalibrationRawSpace.ToString(CultureInfo.InvariantCulture)}",
            IsValid ? GUIStrings.Valid : mInvalidReason,
        };

        //---------------------------------------------------------------------------------------------
        public string LogInfo()
        {
            var sb = new StringBuilder();
            sb.Append($"{nameof(IsValid)}: {IsValid}; ");
            if (mInvalidReason != null)
            {
                sb.Append($"Reason: {mInvalidReason}; ");
            }

            sb.Append($"Dots: {mAllDots.Count}; Strip dots: {mStripDots.Count}; Contrast: {mContrast:0}; ");
            sb.Append($"{nameof(CenterXInCalibrationRawSpace)}: {CenterXInCalibrationRawSpace}; ");
            sb.Append("CalImage: " + CalImage.LogInfo());
            return sb.ToString();
        }
    }
}
