using System;
using System.Collections.Generic;
using System.Windows;
using ToolControlDevice.Hardware.Commands;

namespace ToolControlDevice.Hardware.Toolbox.Camera_Calibration
{
    /// <summary>
    /// A dot found in a raw calibration image: its centre (raw image pixels, brightness weighted),
    /// size and brightness.
    /// </summary>
    public class FidCandidate
    {
        public Point Center { get; }
        public double Radius { get; }
        public int Area { get; }
        public double Brightness { get; }

        public FidCandidate(Point center, double radius, int area, double brightness)
        {
            Center = center;
            Radius = radius;
            Area = area;
            Brightness = brightness;
        }

        //---------------------------------------------------------------------------------------------
        public double Distance(double x, double y)
        {
            double dx = x - Center.X;
            double dy = y - Center.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        //---------------------------------------------------------------------------------------------
        public string LogInfo()
        {
            return $"({Center.X:0.0},{Center.Y:0.0}) r={Radius:0.0}";
        }
    }

    //---------------------------------------------------------------------------------------------
    /// <summary>
    /// Finds the bright round dots of a calibration or position strip in a raw (Bayer) image: the
    /// image is smoothed over each 2 x 2 Bayer cell, split into dark and bright by Otsu's threshold,
    /// and every bright blob about the size of a dot at the given fid spacing becomes a
    /// <see cref="FidCandidate"/>. Blobs touching the image edge are left out.
    /// </summary>
    public static class FidDetector
    {
        /// <summary>Below this difference between the dark and bright means the image has no usable contrast.</summary>
        public const double MIN_CONTRAST = 30;

        private const double MIN_AREA_FACTOR = 0.3;
        private const double MAX_AREA_FACTOR = 2.2;
        private const double MAX_ASPECT_RATIO = 2.0;

        //---------------------------------------------------------------------------------------------
        /// <summary>The dots of the image; <paramref name="contrast"/> is the bright mean minus the dark mean.</summary>
        public static List<FidCandidate> FindDots(CalibrationImage image, double fidSpacing, out double contrast)
        {
            int width = image.Resolution.Width;
            int height = image.Resolution.Height;
            var dots = new List<FidCandidate>();
            contrast = 0;
            if (width < 3 || height < 3 || image.ImageData_Raw.Length < width * height)
            {
                return dots;
            }

            int[] luminance = GetLuminance(image.ImageData_Raw, width, height);
            int threshold = GetOtsuThreshold(luminance, out contrast);
            if (contrast < MIN_CONTRAST)
            {
                return dots;
            }

            double expectedRadius = fidSpacing * CalibrationConstants.Fid.DIAMETER_TO_SPACING / 2;
            double expectedArea = Math.PI * expectedRadius * expectedRadius;
            var visited = new bool[luminance.Length];
            var stack = new Stack<int>();
            for (int start = 0; start < luminance.Length; start++)
            {
                if (visited[start] || luminance[start] <= threshold)
                {
                    continue;
                }

                // Flood fill of one bright blob (4-connected).
                int area = 0, minX = width, maxX = 0, minY = height, maxY = 0;
                double sumWeight = 0, sumX = 0, sumY = 0, sumLuminance = 0;
                visited[start] = true;
                stack.Push(start);
                while (stack.Count > 0)
                {
                    int index = stack.Pop();
                    int x = index % width;
                    int y = index / width;
                    double weight = luminance[index] - threshold;
                    area++;
                    sumWeight += weight;
                    sumX += weight * x;
                    sumY += weight * y;
                    sumLuminance += luminance[index];
                    minX = Math.Min(minX, x);
                    maxX = Math.Max(maxX, x);
                    minY = Math.Min(minY, y);
                    maxY = Math.Max(maxY, y);

                    if (x > 0) Visit(index - 1);
                    if (x < width - 1) Visit(index + 1);
                    if (y > 0) Visit(index - width);
                    if (y < height - 1) Visit(index + width);
                }

                bool touchesEdge = minX == 0 || minY == 0 || maxX >= width - 2 || maxY >= height - 2;
                int blobWidth = maxX - minX + 1;
                int blobHeight = maxY - minY + 1;
                double aspect = Math.Max(blobWidth, blobHeight) / (double)Math.Min(blobWidth, blobHeight);
                if (!touchesEdge && area >= expectedArea * MIN_AREA_FACTOR && area <= expectedArea * MAX_AREA_FACTOR &&
                    aspect <= MAX_ASPECT_RATIO && sumWeight > 0)
                {
                    // The luminance of a pixel covers the 2 x 2 cell to its lower right, so its
                    // centre is half a pixel further on.
                    dots.Add(new FidCandidate(new Point(sumX / sumWeight + 0.5, sumY / sumWeight + 0.5),
                                              Math.Sqrt(area / Math.PI), area, sumLuminance / area));
                }
            }

            return dots;

            void Visit(int neighbour)
            {
                if (!visited[neighbour] && luminance[neighbour] > threshold)
                {
                    visited[neighbour] = true;
                    stack.Push(neighbour);
                }
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Mean of each 2 x 2 Bayer cell, so every colour counts the same; the last row and column repeat.</summary>
        public static int[] GetLuminance(byte[] raw, int width, int height)
        {
            var luminance = new int[width * height];
            for (int y = 0; y < height; y++)
            {
                int y1 = Math.Min(y + 1, height - 1);
                for (int x = 0; x < width; x++)
                {
                    int x1 = Math.Min(x + 1, width - 1);
                    luminance[y * width + x] = (raw[y * width + x] + raw[y * width + x1] + raw[y1 * width + x] + raw[y1 * width + x1]) / 4;
                }
            }

            return luminance;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Otsu's threshold of 8-bit values; <paramref name="contrast"/> is the distance of the two class means.</summary>
        public static int GetOtsuThreshold(IReadOnlyList<int> values, out double contrast)
        {
            var histogram = new long[256];
            foreach (int value in values)
            {
                histogram[Math.Max(0, Math.Min(255, value))]++;
            }

            long total = values.Count;
            double sumAll = 0;
            for (int i = 0; i < 256; i++)
            {
                sumAll += i * (double)histogram[i];
            }

            double sumDark = 0, bestBetween = -1;
            long countDark = 0;
            int threshold = 0;
            contrast = 0;
            for (int t = 0; t < 256; t++)
            {
                countDark += histogram[t];
                sumDark += t * (double)histogram[t];
                long countBright = total - countDark;
                if (countDark == 0 || countBright == 0)
                {
                    continue;
                }

                double meanDark = sumDark / countDark;
                double meanBright = (sumAll - sumDark) / countBright;
                double between = (double)countDark * countBright * (meanDark - meanBright) * (meanDark - meanBright);
                if (between > bestBetween)
                {
                    bestBetween = between;
                    threshold = t;
                    contrast = meanBright - meanDark;
                }
            }

            return threshold;
        }
    }
}
