using System;
using System.Collections.Generic;
using System.Linq;

namespace ToolControlOperations.FoamFiles
{
    /// <summary>Cuts silhouettes into pieces that each fit one camera region.</summary>
    public static class SilSplitter
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Cuts at column <paramref name="splitX"/>: the columns left of it make the first piece,
        /// the column itself and those right of it the second; each piece is cut to its own pixels.
        /// Pieces without pixels are left out, so a cut beside the silhouette gives the silhouette
        /// alone (one item), and an empty silhouette gives none.
        /// </summary>
        public static List<SilData> HorizontalSplit(SilData sil, int splitX)
        {
            var leftRows = new List<List<(int Start, int End)>>(sil.Height);
            var rightRows = new List<List<(int Start, int End)>>(sil.Height);
            foreach (List<RunStrip> runCode in sil.RunCodes)
            {
                var left = new List<(int Start, int End)>();
                var right = new List<(int Start, int End)>();
                foreach (RunStrip strip in runCode)
                {
                    int start = sil.Ulc.X + strip.Offset;
                    int end = start + strip.Length;
                    left.Add((start, Math.Min(end, splitX)));
                    right.Add((Math.Max(start, splitX), end));
                }
                leftRows.Add(left);
                rightRows.Add(right);
            }

            return new[] { SilData.FromRows(sil.Ulc.Y, leftRows), SilData.FromRows(sil.Ulc.Y, rightRows) }
                .Where(piece => piece != null)
                .Select(piece => { piece.PixelsPerPoint = sil.PixelsPerPoint; return piece; })
                .ToList();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Cuts the silhouette, top down, into bands of at most <paramref name="maxVerticalSize"/>
        /// rows, each cut to its own pixels (bands without pixels are left out). A silhouette no
        /// higher than that comes back alone, unchanged. 130 rows with a maximum of 50 give bands of
        /// 50, 50 and 30 rows.
        /// </summary>
        public static List<SilData> VerticalSplit(SilData sil, int maxVerticalSize)
        {
            if (maxVerticalSize < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(maxVerticalSize), maxVerticalSize, "must be at least 1");
            }
            if (sil.Height <= maxVerticalSize)
            {
                return new List<SilData> { sil };
            }

            var pieces = new List<SilData>();
            for (int bandTop = 0; bandTop < sil.Height; bandTop += maxVerticalSize)
            {
                var rows = sil.RunCodes.Skip(bandTop).Take(maxVerticalSize)
                    .Select(rc => rc.Select(s => (sil.Ulc.X + s.Offset, sil.Ulc.X + s.Offset + s.Length)).ToList())
                    .ToList();
                SilData band = SilData.FromRows(sil.Ulc.Y + bandTop, rows);
                if (band != null)
                {
                    band.PixelsPerPoint = sil.PixelsPerPoint;
                    pieces.Add(band);
                }
            }
            return pieces;
        }
    }
}
