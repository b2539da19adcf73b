using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Common;
using ToolControlGUI.Shared;
using ToolControlOperations.FileTransfer;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware.Toolbox.DrawerImageDiagnostics
{
    /// <summary>
    /// Pages through the archive images (the drawer images saved when a session ends) still on the
    /// device, newest first, with the drawer's rectangles laid over them on request. The drawer,
    /// open or closed state and fid spacing come from the description the image was saved with.
    /// Save copies the image shown to the device's export folder.
    /// </summary>
    public class DrawerImageDiagnosticsVM : AbstractDrawerImageBrowserVM
    {
        /// <summary>EXIF tags ArchiveImageSaver writes: the description and the fid spacing text.</summary>
        private const int DESCRIPTION_TAG = 270;
        private const int FID_SPACING_TAG = 37510;

        private static readonly Regex DESCRIPTION_PATTERN = new Regex(@"drawer (\d+) (open|closed)", RegexOptions.IgnoreCase);

        private readonly List<string> mImageFiles;
        private readonly Action<object> mCallback;
        private readonly ToolboxHardware mToolboxHardware;

        public DrawerImageDiagnosticsVM(ToolboxHardware toolboxHardware, IDeviceInfo info, Action<object> callback)
            : this(toolboxHardware, info, callback, FindArchiveImages(info))
        {
        }

        private DrawerImageDiagnosticsVM(ToolboxHardware toolboxHardware, IDeviceInfo info, Action<object> callback, List<string> imageFiles)
            : base(info, $"{GUIStrings.ArchiveImage}: {info.Device.SerialNumber}/{info.DeviceLocation.Name}", imageFiles.Count)
        {
            mToolboxHardware = toolboxHardware;
            mCallback = callback;
            mImageFiles = imageFiles;
            if (mImageFiles.Count > 0)
            {
                UpdateImageAndRois();
            }
        }

        //---------------------------------------------------------------------------------------------
        public static ConditionInfo PreConditionCheck(ToolboxHardware toolboxHardware)
        {
            return new ConditionInfo(ConditionCodes.None, ConditionLocations.TOOLBOX_ARCHIVE_IMAGE_DIAGNOSTICS);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The archive images of the device's archive folder, newest first.</summary>
        public static List<string> FindArchiveImages(IDeviceInfo info)
        {
            var locator = new FileTypesLocator(new WcfFileTransferRequest
            {
                Type = FileTypes.ArchiveImages,
                SerialNumber = info.Device.SerialNumber,
                FileName = ArchiveImageFileOps.GetFileName(DateTime.UtcNow, info.Device.SerialNumber, 1, true),
                DownloadFromService = false
            }, null, false);

            if (!Directory.Exists(locator.Directory))
            {
                return new List<string>();
            }

            return new DirectoryInfo(locator.Directory).GetFiles("*.jpg")
                                                       .OrderByDescending(f => f.LastWriteTimeUtc)
                                                       .Select(f => f.FullName)
                                                       .ToList();
        }

        //---------------------------------------------------------------------------------------------
        protected override void OnFinished()
        {
            mCallback?.Invoke(null);
            base.OnFinished();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Shows the current image and returns its drawer (-1 when it cannot be told).</summary>
        protected override int UpdateImage()
        {
            int drawer = -1;
            Info.ErrorHandlerFactory(() =>
            {
                string path = mImageFiles[mCurrentImageIndex];
                var description = ReadDescription(path, out string fidSpacing);
                var match = DESCRIPTION_PATTERN.Match(description ?? string.Empty);
                string state = string.Empty;
                if (match.Success)
                {
                    drawer = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                    state = match.Groups[2].Value;
                }

                var details = new StringBuilder($"{mCurrentImageIndex + 1}/{mImageSetCount}: {Path.GetFileName(path)}");
                if (drawer > 0)
                {
                    details.Append($"{Environment.NewLine}{GUIStrings.DrawerAbbrev} {drawer} ({state})");
                }

                if (!string.IsNullOrEmpty(fidSpacing))
                {
                    details.Append($"; ↔{fidSpacing}");
                }

                UpdateUserText(details.ToString());
                DrawerImage = LoadImage(path);
            }, ConditionLocations.TOOLBOX_ARCHIVE_IMAGE_DIAGNOSTICS);
            return drawer;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The ImageDescription tag, and the fid spacing text when the image has one.</summary>
        private static string ReadDescription(string path, out string fidSpacing)
        {
            fidSpacing = null;
            try
            {
                using (var stream = File.OpenRead(path))
                using (var image = System.Drawing.Image.FromStream(stream, false, false))
                {
                    string Text(int tag) => image.PropertyIdList.Contains(tag)
                        ? Encoding.UTF8.GetString(image.GetPropertyItem(tag).Value).TrimEnd('\0')
                        : null;

                    fidSpacing = Text(FID_SPACING_TAG);
                    return Text(DESCRIPTION_TAG);
                }
            }
            catch (Exception e) when (e is IOException || e is ArgumentException || e is UnauthorizedAccessException)
            {
                Log.Write(Log.Type.Warning, $"Archive image {path} has no readable description: {e.Message}");
                return null;
            }
        }

        //---------------------------------------------------------------------------------------------
        private static ImageSource LoadImage(string path)
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.UriSource = new Uri(path, UriKind.Absolute);
            image.EndInit();
            image.Freeze();
            return image;
        }

        //---------------------------------------------------------------------------------------------
        protected override void UpdateRois(int drawerNumber)
        {
            if (drawerNumber > 0)
            {
                base.UpdateRois(drawerNumber);
            }
            else
            {
                mDrawerRois = new List<WcfRoi>();
            }
        }

        //---------------------------------------------------------------------------------------------
        protected override IEnumerable<WcfRoi> GetRois()
        {
            return mEnableDrawerRois ? mDrawerRois ?? mNoRois : mNoRois;
        }

        //---------------------------------------------------------------------------------------------
        protected override bool SaveImageCommandCanExecute()
        {
            return mImageSetCount > 0;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Copies the image shown into the export folder and says where it went.</summary>
        protected override void SaveImageCommandExecute()
        {
            Info.ErrorHandlerFactory(() =>
            {
                string source = mImageFiles[mCurrentImageIndex];
                var exportLocator = new FileTypesLocator(new WcfFileTransferRequest
                {
                    Type = FileTypes.ExportData,
                    SerialNumber = mDeviceInfo.Device.SerialNumber,
                    FileName = Path.GetFileName(source),
                    DownloadFromService = false
                }, null, false);
                Directory.CreateDirectory(exportLocator.Directory);
                string destination = Path.Combine(exportLocator.Directory, Path.GetFileName(source));
                File.Copy(source, destination, true);
                Log.Write($"Archive image copied to {destination}");
                new MessageOverlayVM($"{GUIStrings.Save}: {destination}", Info).Launch();
            }, ConditionLocations.DrawerImageBrowser_Save);
        }
    }
}
