using System;
using System.Drawing;

namespace ToolControlGUI.Shared.Images
{
    /// <summary>
    /// Draws guide lines into images held as pixel arrays: one int per pixel, 0xRRGGBB, rows top
    /// first, <c>resolution.Width</c> pixels a row. Lines are clipped to the image.
    /// </summary>
    public static class ImageIndicatorExtensions
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>Paints row <paramref name="row"/> (and the rows around it, to the thickness) in the colour.</summary>
        /// <returns>The same pixels, to chain calls.</returns>
        public static int[] AddRowIndicator(this int[] pixels, Size resolution, int row, Color color, int thickness = 1)
        {
            if (pixels == null || resolution.Width <= 0)
            {
                return pixels;
            }
            int rgb = ToRgb(color);
            int rows = Math.Min(resolution.Height, pixels.Length / resolution.Width);
            int first = row - (Math.Max(1, thickness) - 1) / 2;
            for (int y = Math.Max(0, first); y < Math.Min(rows, first + Math.Max(1, thickness)); y++)
            {
                for (int x = 0; x < resolution.Width; x++)
                {
                    pixels[y * resolution.Width + x] = rgb;
                }
            }
            return pixels;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Paints column <paramref name="column"/> (and the columns around it, to the thickness) in the colour.</summary>
        /// <returns>The same pixels, to chain calls.</returns>
        public static int[] AddColumnIndicator(this int[] pixels, Size resolution, int column, Color color, int thickness = 1)
        {
            if (pixels == null || resolution.Width <= 0)
            {
                return pixels;
            }
            int rgb = ToRgb(color);
            int rows = Math.Min(resolution.Height, pixels.Length / resolution.Width);
            int first = column - (Math.Max(1, thickness) - 1) / 2;
            for (int x = Math.Max(0, first); x < Math.Min(resolution.Width, first + Math.Max(1, thickness)); x++)
            {
                for (int y = 0; y < rows; y++)
                {
                    pixels[y * resolution.Width + x] = rgb;
                }
            }
            return pixels;
        }

        //---------------------------------------------------------------------------------------------
        private static int ToRgb(Color color)
        {
            return (color.R << 16) | (color.G << 8) | color.B;
        }
    }
}
