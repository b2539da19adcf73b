using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Common;
using ToolControlOperations.FileTransfer;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlGUI.OpticalToolBox
{
    /// <summary>
    /// The image of a drawer taken when it was trained (file type DrawerImage, indexed by drawer,
    /// under the device's serial number), for showing pockets and regions on it.
    /// </summary>
    public class TrainedDrawerImageGetter
    {
        private readonly string mPath;
        private ImageSource mImageSource;

        //---------------------------------------------------------------------------------------------
        public TrainedDrawerImageGetter(int drawerNumber, string serialNumber)
        {
            mPath = new FileTypesLocator(new WcfFileTransferRequest
            {
                Type = FileTypes.DrawerImage,
                TypeIndex = drawerNumber,
                SerialNumber = serialNumber
            }).FullPath;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The image, read once and frozen so any thread can show it (the file is not held open);
        /// null when the drawer has no trained image or it cannot be read.
        /// </summary>
        public ImageSource ImageSource
        {
            get
            {
                if (mImageSource == null && File.Exists(mPath))
                {
                    try
                    {
                        var image = new BitmapImage();
                        image.BeginInit();
                        image.CacheOption = BitmapCacheOption.OnLoad;
                        image.UriSource = new Uri(mPath, UriKind.Absolute);
                        image.EndInit();
                        image.Freeze();
                        mImageSource = image;
                    }
                    catch (Exception ex) when (ex is IOException || ex is NotSupportedException || ex is UnauthorizedAccessException)
                    {
                        Log.Write(Log.Type.Warning, $"Trained drawer image {mPath} could not be read: {ex.Message}");
                    }
                }
                return mImageSource;
            }
        }
    }
}
