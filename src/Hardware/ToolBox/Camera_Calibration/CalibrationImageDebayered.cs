/*
 * Builds a colour image from a raw Bayer calibration frame so it can be displayed. The constructor
 * runs CreateImageData once and keeps the result in ImageData. A BayerIndices helper walks the raw
 * buffer one flat index at a time. At each index its Color says which channel is read straight
 * from the raw sample and which two are averaged from the eight surrounding samples. The three
 * channels are then packed into one int per pixel, and pixels on the image border stay 0.
 */
using ToolControlDevice.Hardware.Commands;
using ToolControlSystem;

namespace ToolControlDevice.Hardware.Toolbox.Camera_Calibration
{
    /// <summary>
    /// Converts a CalibrationImage to a CalibrationDisplay image.
    /// Too computationally heavy to be calling this multiple times,
    /// but is is a catch all, that doesn't work at the edges.
    /// </summary>
    public class CalibrationImageDebayered
    {
        /// <summary>
        /// Packed colour per pixel, in the same row-major layout and size as the raw image; the
        /// first and last rows and columns hold 0.
        /// </summary>
        public int[] ImageData { get; }

        public CalibrationImageDebayered(CalibrationImage calImage)
        {
            this.ImageData = CreateImageData(calImage);
        }

        /// <summary>
        /// Reads calImage.ImageData_Raw at MiddleCenter and its eight neighbours, so the raw buffer
        /// is indexed with the same width as Resolution.Width.
        /// </summary>
        private int[] CreateImageData(CalibrationImage calImage)
        {
            // Pixels that are never reached, such as the first and last row and column, stay 0.
            var debayeredImage = new int[calImage.Resolution.Width * calImage.Resolution.Height];

            // The helper and i both start at 0 and step together, so i always equals MiddleCenter.
            var pixelIndexHelper = new BayerIndices(calImage.Resolution.Width, calImage.Resolution.Height);
            int i = pixelIndexHelper.MiddleCenter;
            // The bound stops the walk before the last row, whose lower neighbours would lie past
            // the end of the buffer.
            while (i < debayeredImage.Length - calImage.Resolution.Width)
            {
                int red;
                int green;
                int blue;

                // Example with a width of 4: index 5 is row 1, column 1, a Red site; index 6 is
                // row 1, column 2, Green2; index 4 is column 0 and comes back Invalid.
                switch (pixelIndexHelper.Color)
                {
                    case BayerIndices.PixelColor.Blue:
                        {
                            blue = calImage.ImageData_Raw[pixelIndexHelper.MiddleCenter];

                            // Green comes from the four orthogonal neighbours and red from the
                            // four diagonals; integer division truncates, so samples 10, 11, 12
                            // and 12 average to 11.
                            green = (
                                calImage.ImageData_Raw[pixelIndexHelper.UpperCenter] +
                                calImage.ImageData_Raw[pixelIndexHelper.LowerCenter] +
                                calImage.ImageData_Raw[pixelIndexHelper.MiddleLeft] +
                                calImage.ImageData_Raw[pixelIndexHelper.MiddleRight]) / 4;

                            red = (
                                calImage.ImageData_Raw[pixelIndexHelper.UpperLeft] +
                                calImage.ImageData_Raw[pixelIndexHelper.UpperRight] +
                                calImage.ImageData_Raw[pixelIndexHelper.LowerLeft] +
                                calImage.ImageData_Raw[pixelIndexHelper.LowerRight]) / 4;

                            break;
                        }
                    case BayerIndices.PixelColor.Red:
                        {
                            red = calImage.ImageData_Raw[pixelIndexHelper.MiddleCenter];

                            // At a red site the same pattern holds with red and blue swapped:
                            // orthogonal neighbours are green, diagonals are blue.
                            green = (
                                calImage.ImageData_Raw[pixelIndexHelper.UpperCenter] +
                                calImage.ImageData_Raw[pixelIndexHelper.LowerCenter] +
                                calImage.ImageData_Raw[pixelIndexHelper.MiddleLeft] +
                                calImage.ImageData_Raw[pixelIndexHelper.MiddleRight]) / 4;

                            blue = (
                                calImage.ImageData_Raw[pixelIndexHelper.UpperLeft] +
                                calImage.ImageData_Raw[pixelIndexHelper.UpperRight] +
                                calImage.ImageData_Raw[pixelIndexHelper.LowerLeft] +
                                calImage.ImageData_Raw[pixelIndexHelper.LowerRight]) / 4;

                            break;
                        }
                    case BayerIndices.PixelColor.Green1:
                        {
                            green = calImage.ImageData_Raw[pixelIndexHelper.MiddleCenter];

                            // On an even (blue) row, the neighbours above and below a green pixel
                            // are red sites and those to the left and right are blue sites.
                            red = (
                                calImage.ImageData_Raw[pixelIndexHelper.UpperCenter] +
                                calImage.ImageData_Raw[pixelIndexHelper.LowerCenter]) / 2;

                            blue = (
                                calImage.ImageData_Raw[pixelIndexHelper.MiddleRight] +
                                calImage.ImageData_Raw[pixelIndexHelper.MiddleLeft]) / 2;

                            break;
                        }
                    case BayerIndices.PixelColor.Green2:
                        {
                            green = calImage.ImageData_Raw[pixelIndexHelper.MiddleCenter];

                            // On an odd (red) row this flips: neighbours above and below are blue
                            // sites, those to the left and right are red.
                            blue = (
                                calImage.ImageData_Raw[pixelIndexHelper.UpperCenter] +
                                calImage.ImageData_Raw[pixelIndexHelper.LowerCenter]) / 2;

                            red = (
                                calImage.ImageData_Raw[pixelIndexHelper.MiddleRight] +
                                calImage.ImageData_Raw[pixelIndexHelper.MiddleLeft]) / 2;

                            break;
                        }
                    // Border pixels reported Invalid get all three channels 0, which leaves the
                    // packed value 0.
                    default:
                        {
                            green = 0;
                            blue = 0;
                            red = 0;
                            break;
                        }
                }

                // Red goes into bits 16 and up, green into bits 8 and up, blue into the low bits;
                // red 10, green 20, blue 30 gives 655360 + 5120 + 30 = 660510.
                debayeredImage[pixelIndexHelper.MiddleCenter] = (red << 16) | (green << 8) | (blue);

                // Advance and i++ must stay paired, or the helper's position and the loop bound
                // drift apart.
                pixelIndexHelper.Advance();
                i++;
            }

            return debayeredImage;
        }
    }
}
