using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace ToolControlOperations.FoamFiles
{
    /// <summary>
    /// One run of set pixels in a silhouette row: it starts <see cref="Offset"/> columns right of the
    /// silhouette's left edge (Ulc.X) and is <see cref="Length"/> pixels long.
    /// </summary>
    public struct RunStrip
    {
        public int Offset { get; }
        public int Length { get; }

        //---------------------------------------------------------------------------------------------
        public RunStrip(int offset, int length)
        {
            Offset = offset;
            Length = length;
        }
    }

    /// <summary>
    /// A silhouette (the outline of a foam pocket or of a piece of one), run-length coded: the
    /// upper-left corner <see cref="Ulc"/> of its bounding box, its <see cref="Width"/> and
    /// <see cref="Height"/>, and one run code a row, top row first (<see cref="RunCodes"/> has
    /// Height entries). A run code is the row's strips of set pixels, left to right, not touching
    /// or overlapping, each inside the width; a row may have none.
    /// A foam file's silhouettes are in foam points (see <see cref="FoamConstants"/>);
    /// <see cref="SilStretcher"/> turns them into drawer image pixels.
    /// </summary>
    public class SilData
    {
        public Point Ulc { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        public List<List<RunStrip>> RunCodes { get; private set; }

        /// <summary>Drawer image pixels a unit of this silhouette's coordinates (1 until a caller sets the drawer's scale).</summary>
        public double PixelsPerPoint { get; set; } = 1.0;

        //---------------------------------------------------------------------------------------------
        /// <summary>Throws ArgumentException when the run codes do not fit the size (see the class comment).</summary>
        internal SilData(Point ulc, int width, int height, List<List<RunStrip>> runCodes)
        {
            if (width < 0 || height < 0)
            {
                throw new ArgumentException($"negative size {width} x {height}");
            }
            if (runCodes == null || runCodes.Count != height)
            {
                throw new ArgumentException($"{runCodes?.Count ?? 0} rows for a height of {height}");
            }
            for (int row = 0; row < runCodes.Count; row++)
            {
                int nextFreeColumn = 0;
                foreach (RunStrip strip in runCodes[row])
                {
                    if (strip.Length < 1 || strip.Offset < nextFreeColumn || strip.Offset + strip.Length > width)
                    {
                        throw new ArgumentException($"row {row}: strip {strip.Offset}+{strip.Length} is empty, out of order, touching another or outside the width {width}");
                    }
                    // One column of gap at least, so each run of pixels is one strip.
                    nextFreeColumn = strip.Offset + strip.Length + 1;
                }
            }

            Ulc = ulc;
            Width = width;
            Height = height;
            RunCodes = runCodes;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The number of set pixels.</summary>
        public int CountPixels()
        {
            return RunCodes.Sum(rc => rc.Sum(s => s.Length));
        }

        //---------------------------------------------------------------------------------------------
        public string LogInfo()
        {
            return $"Sil Ulc ({Ulc.X},{Ulc.Y}) {Width}x{Height}, {RunCodes.Sum(rc => rc.Count)} strips, {CountPixels()} pixels, {PixelsPerPoint:0.###} px/pt";
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Moves the silhouette by (dx, dy), e.g. when the foam is aligned to the drawer image.</summary>
        internal void MoveBy(int dx, int dy)
        {
            Ulc = new Point(Ulc.X + dx, Ulc.Y + dy);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Takes the shape and place of another silhouette, keeping this one's pixels per point.</summary>
        internal void CopyShapeFrom(SilData other)
        {
            Ulc = other.Ulc;
            Width = other.Width;
            Height = other.Height;
            RunCodes = other.RunCodes;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The silhouette as a pixel mask [row, column] of its bounding box.</summary>
        internal bool[,] ToMask()
        {
            var mask = new bool[Height, Width];
            for (int row = 0; row < Height; row++)
            {
                foreach (RunStrip strip in RunCodes[row])
                {
                    for (int col = strip.Offset; col < strip.Offset + strip.Length; col++)
                    {
                        mask[row, col] = true;
                    }
                }
            }
            return mask;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The silhouette of the set pixels of a mask [row, column] whose element [0, 0] lies at
        /// <paramref name="maskOrigin"/>, cut to their bounding box; null when no pixel is set.
        /// </summary>
        internal static SilData FromMask(bool[,] mask, Point maskOrigin)
        {
            var rows = new List<List<(int Start, int End)>>(mask.GetLength(0));
            for (int row = 0; row < mask.GetLength(0); row++)
            {
                var runs = new List<(int Start, int End)>();
                int col = 0;
                int width = mask.GetLength(1);
                while (col < width)
                {
                    if (!mask[row, col])
                    {
                        col++;
                        continue;
                    }
                    int start = col;
                    while (col < width && mask[row, col])
                    {
                        col++;
                    }
                    runs.Add((maskOrigin.X + start, maskOrigin.X + col));
                }
                rows.Add(runs);
            }
            return FromRows(maskOrigin.Y, rows);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The silhouette of rows of runs given in absolute columns (start included, end excluded),
        /// the first row at <paramref name="top"/>, cut to the bounding box of its pixels; null when
        /// there are none. The runs of a row must be in order and not overlap; empty runs are left out.
        /// </summary>
        internal static SilData FromRows(int top, List<List<(int Start, int End)>> rows)
        {
            rows = rows.Select(r => r.Where(run => run.End > run.Start).ToList()).ToList();
            int first = rows.FindIndex(r => r.Count > 0);
            if (first < 0)
            {
                return null;
            }
            int last = rows.FindLastIndex(r => r.Count > 0);
            int left = rows.Where(r => r.Count > 0).Min(r => r[0].Start);
            int right = rows.Where(r => r.Count > 0).Max(r => r[r.Count - 1].End);

            var runCodes = new List<List<RunStrip>>(last - first + 1);
            for (int row = first; row <= last; row++)
            {
                var runCode = new List<RunStrip>();
                foreach ((int start, int end) in rows[row])
                {
                    // Runs that touch become one strip.
                    if (runCode.Count > 0 && runCode[runCode.Count - 1].Offset + runCode[runCode.Count - 1].Length >= start - left)
                    {
                        RunStrip previous = runCode[runCode.Count - 1];
                        runCode[runCode.Count - 1] = new RunStrip(previous.Offset, Math.Max(previous.Offset + previous.Length, end - left) - previous.Offset);
                    }
                    else
                    {
                        runCode.Add(new RunStrip(start - left, end - start));
                    }
                }
                runCodes.Add(runCode);
            }
            return new SilData(new Point(left, top + first), right - left, last - first + 1, runCodes);
        }
    }
}
