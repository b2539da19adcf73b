using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ToolControlOperations.FoamFiles
{
    /// <summary>Something drawn as an array of grey levels, shown on screen as an image.</summary>
    public abstract class AbstractImageArray
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>The grey levels [row, column], 0 black to 255 white.</summary>
        protected abstract byte[,] GetImageArray();

        //---------------------------------------------------------------------------------------------
        /// <summary>The array as an 8-bit grey image, one pixel an element; frozen, so any thread may use it.</summary>
        public ImageSource GetImageSource()
        {
            byte[,] array = GetImageArray();
            int height = array.GetLength(0);
            int width = array.GetLength(1);
            var pixels = new byte[width * height];
            System.Buffer.BlockCopy(array, 0, pixels, 0, pixels.Length);
            BitmapSource image = BitmapSource.Create(width, height, 96, 96, PixelFormats.Gray8, null, pixels, width);
            image.Freeze();
            return image;
        }
    }
}
