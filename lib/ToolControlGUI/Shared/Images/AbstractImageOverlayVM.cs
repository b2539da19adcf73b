using System;
using System.Drawing;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Common;
using ToolControlGUI.Shared.SelectorLists;
using ToolControlSystem;

namespace ToolControlGUI.Shared.Images
{
    /// <summary>
    /// A standard overlay that shows an image held as a pixel array (0xRRGGBB per pixel, see
    /// <see cref="ImageIndicatorExtensions"/>), a line of details under it and a row of buttons
    /// (<see cref="mButtonChoices"/>) that subclasses fill. Each new image replaces the one shown.
    /// </summary>
    public abstract class AbstractImageOverlayVM : AbstractStandardDeviceOverlayVM
    {
        /// <summary>The buttons shown beside the image.</summary>
        protected readonly ObservableCollectionRange<ScreenObjectSelectorDisplay> mButtonChoices =
            new ObservableCollectionRange<ScreenObjectSelectorDisplay>();

        private ImageSource mImageSource;
        private string mDetails;

        //---------------------------------------------------------------------------------------------
        /// <param name="userInstructions">The text at the top of the overlay.</param>
        /// <param name="info">The display the overlay is shown on.</param>
        /// <param name="isHorizontallyMaximized">Whether the overlay takes the display's whole width.</param>
        protected AbstractImageOverlayVM(string userInstructions, IDisplayManagerInfo info, bool isHorizontallyMaximized)
            : base(userInstructions, info)
        {
            IsHorizontallyMaximized = isHorizontallyMaximized;
        }

        /// <summary>Whether the overlay takes the display's whole width.</summary>
        public bool IsHorizontallyMaximized { get; }

        /// <summary>The buttons shown beside the image.</summary>
        public ObservableCollectionRange<ScreenObjectSelectorDisplay> ButtonChoices => mButtonChoices;

        /// <summary>The image shown; null until one is loaded.</summary>
        public ImageSource ImageSource
        {
            get => mImageSource;
            private set
            {
                mImageSource = value;
                OnPropertyChanged(nameof(ImageSource));
            }
        }

        /// <summary>The line of details shown under the image.</summary>
        public string Details
        {
            get => mDetails;
            set
            {
                mDetails = value;
                OnPropertyChanged(nameof(Details));
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Shows the pixels as the image (on the UI thread). Pixels that do not fill the resolution
        /// are logged and ignored.
        /// </summary>
        protected void LoadImageSource(int[] pixels, Size resolution)
        {
            if (pixels == null || resolution.Width <= 0 || resolution.Height <= 0 || pixels.Length < resolution.Width * resolution.Height)
            {
                Log.Write(Log.Type.Warning, $"{GetType().Name}: image of {pixels?.Length ?? 0} pixels does not fill {resolution.Width}x{resolution.Height}");
                return;
            }
            ThreadHelper.LaunchOnUIThreadWithExceptionsOnCallingThread(() =>
            {
                // 0xRRGGBB ints are, byte by byte, blue, green, red, unused: the Bgr32 format.
                BitmapSource bitmap = BitmapSource.Create(resolution.Width, resolution.Height, 96, 96, PixelFormats.Bgr32, null,
                    pixels, resolution.Width * sizeof(int));
                bitmap.Freeze();
                ImageSource = bitmap;
            });
        }
    }
}
