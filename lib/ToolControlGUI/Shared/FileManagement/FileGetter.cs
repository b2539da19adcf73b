using System.IO;
using System.Windows.Media.Imaging;

namespace ToolControlGUI.Shared.FileManagement
{
    /// <summary>Reads files for the screens.</summary>
    public static class FileGetter
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The image in the stream (any format WPF decodes), read whole so the stream may be
        /// closed after, and frozen so any thread may use it.
        /// </summary>
        public static BitmapSource StreamToBitmap(Stream stream)
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.StreamSource = stream;
            image.EndInit();
            image.Freeze();
            return image;
        }
    }
}
