using System;
using System.Collections.Generic;

namespace ToolControlOperations.FoamFiles
{
    /// <summary>Scales foam silhouettes (in foam points) to drawer image pixels.</summary>
    public static class SilStretcher
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Drawer image pixels a foam point for a drawer whose fiducials lie
        /// <paramref name="fidSpacingInPixels"/> apart, e.g. 3.0 for a spacing of 30 pixels.
        /// </summary>
        public static double GetPixelsPerFoamPoint(double fidSpacingInPixels)
        {
            return fidSpacingInPixels / FoamConstants.FOAM_POINTS_PER_FID_SPACING;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// A new silhouette of the pixels whose centres fall inside the silhouette scaled by
        /// <paramref name="scaleFactor"/> (about the origin, so positions scale too), cut to its
        /// pixels; its pixels per point is 1. With scale 3, a point at (10, 4) becomes the pixels
        /// (30..32, 12..14). Throws when nothing is left (a scale near 0).
        /// </summary>
        public static SilData StretchSilByScaleFactor(SilData sil, double scaleFactor)
        {
            if (scaleFactor <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(scaleFactor), scaleFactor, "scale must be positive");
            }

            // Pixel p covers [p, p + 1); its centre p + 0.5 lies in point (p + 0.5) / scale.
            int top = (int)Math.Ceiling(sil.Ulc.Y * scaleFactor - 0.5);
            int bottom = (int)Math.Ceiling((sil.Ulc.Y + sil.Height) * scaleFactor - 0.5);
            var rows = new List<List<(int Start, int End)>>(Math.Max(0, bottom - top));
            for (int pixelRow = top; pixelRow < bottom; pixelRow++)
            {
                int silRow = (int)Math.Floor((pixelRow + 0.5) / scaleFactor) - sil.Ulc.Y;
                var runs = new List<(int Start, int End)>();
                if (silRow >= 0 && silRow < sil.Height)
                {
                    foreach (RunStrip strip in sil.RunCodes[silRow])
                    {
                        int start = sil.Ulc.X + strip.Offset;
                        int end = start + strip.Length;
                        runs.Add(((int)Math.Ceiling(start * scaleFactor - 0.5), (int)Math.Ceiling(end * scaleFactor - 0.5)));
                    }
                }
                rows.Add(runs);
            }

            SilData stretched = SilData.FromRows(top, rows);
            if (stretched == null)
            {
                throw new ArgumentException($"nothing left of {sil.LogInfo()} at scale {scaleFactor}");
            }
            return stretched;
        }
    }
}
