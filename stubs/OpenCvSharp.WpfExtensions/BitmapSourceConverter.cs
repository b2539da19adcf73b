// Stand-in for OpenCvSharp.WpfExtensions (the WPF helpers of OpenCvSharp), which no package
// registry serves for this program. Written only from how this program calls it
// (src/Hardware/Portal/WebCamCVS.cs: `mat.ToBitmapSource()`). OpenCvSharp itself is the real
// OpenCvSharp4 package. The conversion is real: the Mat's pixels are copied into a frozen-able
// WPF BitmapSource.

using System;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace OpenCvSharp.WpfExtensions
{
    /// <summary>
    /// Converts OpenCV images to WPF images.
    /// </summary>
    public static class BitmapSourceConverter
    {
        /// <summary>
        /// Copies an 8-bit image into a new BitmapSource at 96 dpi: 3 channels (BGR, OpenCV's
        /// order) give Bgr24, 1 channel gives Gray8. Throws ArgumentException for an empty image,
        /// another depth or another channel count.
        /// </summary>
        public static BitmapSource ToBitmapSource(this Mat src)
        {
            if (src == null)
            {
                throw new ArgumentNullException(nameof(src));
            }
            if (src.Empty() || src.Dims > 2)
            {
                throw new ArgumentException("The image is empty or has more than two dimensions.", nameof(src));
            }
            if (src.Depth() != MatType.CV_8U)
            {
                throw new ArgumentException($"Only 8-bit images can be converted (depth {src.Depth()}).", nameof(src));
            }

            PixelFormat format;
            switch (src.Channels())
            {
                case 1:
                    format = PixelFormats.Gray8;
                    break;
                case 3:
                    format = PixelFormats.Bgr24;
                    break;
                default:
                    throw new ArgumentException($"Only 1-channel (grey) and 3-channel (BGR) images can be converted ({src.Channels()} channels).", nameof(src));
            }

            int width = src.Cols;
            int height = src.Rows;
            int stride = width * src.Channels();
            var pixels = new byte[stride * height];

            // Row by row, so images whose rows are padded or that are a region of a larger image
            // copy correctly.
            for (int row = 0; row < height; row++)
            {
                Marshal.Copy(src.Ptr(row), pixels, row * stride, stride);
            }

            return BitmapSource.Create(width, height, 96, 96, format, null, pixels, stride);
        }
    }
}
