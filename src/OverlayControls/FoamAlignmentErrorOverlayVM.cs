/*
 * Builds the data for an overlay that shows a foam-file match error. The constructor takes a
 * FoamAlignmentException and turns its foam file and its drawer bitmap into WPF image sources. It
 * keeps the exception's error boundary as the rectangle to outline. ScaleFactor and OverlayOpacity
 * are bindable settings, starting at 1.0 and 0.5, that raise change notifications for the view.
 */
using System;
using System.Drawing;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlSystem.Enums;
using ToolControlOperations.FoamFiles;
using ToolControlSystem.LocalizedText;

namespace ToolControlDevice.OverlayControls
{
    public class FoamAlignmentErrorOverlayVM : AbstractStandardDeviceOverlayVM
    {
        public FoamAlignmentErrorOverlayVM(FoamAlignmentException errorInfo, IDeviceInfo info)
            : base(GUIStrings.FoamFileMatchError, info, HelpMenuKey.None)
        {
            // The foam file is cast to AbstractImageArray to reach GetImageSource, so a foam file
            // of any other type throws InvalidCastException here.
            FoamFileImage = ((AbstractImageArray)errorInfo.FoamFile).GetImageSource();
            DrawerImage = Convert(errorInfo.DrawerImage);
            TargetOutline = errorInfo.ErrorBoundary;
        }

        /// <summary>
        /// Copies a GDI+ bitmap into a WPF BitmapSource by locking its pixels, building the source
        /// from the locked buffer with the same stride, and then unlocking.
        /// </summary>
        private BitmapSource Convert(Bitmap bitmap)
        {
            var data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            // Pixels are locked as 32-bit ARGB whatever the bitmap's own format is, which
            // matches the Bgra32 layout read below.
            var bitmapSource = BitmapSource.Create(
                   data.Width,
                   data.Height,
                   bitmap.HorizontalResolution,
                   bitmap.VerticalResolution,
                   PixelFormats.Bgra32, null,
                   data.Scan0,
                   data.Stride * data.Height,
                   data.Stride
                   );

            // UnlockBits has to come after Create, because Create reads from Scan0. Freeze makes
            // the source immutable so it can be used from threads other than the one that built
            // it.
            bitmap.UnlockBits(data);
            bitmapSource.Freeze();

            return bitmapSource;
        }

        public ImageSource FoamFileImage { get;}
        public ImageSource DrawerImage { get; }

        public Rectangle TargetOutline { get; }

        private double mScaleFactor = 1.0;
        public double ScaleFactor { get => mScaleFactor; set { mScaleFactor = value; OnPropertyChanged(nameof(ScaleFactor)); } }

        private double mOverlayOpacity = 0.5;
        public double OverlayOpacity { get => mOverlayOpacity; set { mOverlayOpacity = value; OnPropertyChanged(nameof(OverlayOpacity)); } }
    }
}
