/*
 * Writes a camera frame as a JPEG and, when saved to the normal archive location, records it as a
 * file transfer request. The file name and default directory come from a FileTypesLocator built
 * for a View-type request keyed by the device serial number and the timestamp. A caller-supplied
 * directory keeps the same file name but skips the database record.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Media.Imaging;
using ToolControlDatabase;
using ToolControlDatabase.Update;
using ToolControlGUI.HardwareInterfaces;
using ToolControlOperations.FileTransfer;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware.Portal
{
    public static class PortalImageSaver
    {
        public static void SaveImage(BitmapSource image, IDeviceInfo deviceInfo, DateTime timeStamp, int imageQuality = 75, string title = null, string directoryPathOverride = null)
        {
            var fileRequest = new WcfFileTransferRequest { Type = FileTypes.View, FileName = ArchiveImageFileOps.GetFileName(timeStamp, deviceInfo.Device.SerialNumber), DownloadFromService = false, TimeStampTicks = timeStamp.Ticks };
            var typesLocator = new FileTypesLocator(fileRequest, null, false);

            // Lets first create the directory if it doesn't already exist
            string directoryPath = directoryPathOverride ?? typesLocator.Directory;
            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }

            // With an override, only the file name is taken from the locator's full path and
            // combined with the override directory.
            string filePath = directoryPathOverride == null ? typesLocator.FullPath : Path.Combine(directoryPath, Path.GetFileName(typesLocator.FullPath));
            // FileMode.Create overwrites an existing file of the same name, such as a second save
            // with the same timestamp and serial.
            using (var fileStream = new FileStream(filePath, FileMode.Create))
            {
                var jpegFrame = new JpegBitmapEncoder { QualityLevel = imageQuality };

                // Subject records the wall-clock time of saving, not timeStamp, in a
                // culture-invariant format.
                var metadata = new BitmapMetadata("jpg")
                {
                    ApplicationName = deviceInfo?.Device?.SerialNumber ?? "Undefined serial number",
                    Title = title ?? "Portal security camera",
                    Subject = DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture),
                };

                var imageFrame = BitmapFrame.Create(image, null, metadata, null);
                jpegFrame.Frames.Add(imageFrame);

                jpegFrame.Save(fileStream);
            }

            // Only archive-location images get a FileTransferRequestDb entry; the request object
            // is the one built before the save, with DownloadFromService false.
            if (directoryPathOverride == null)
            {
                using (var conn = DalFactory.GetDbConnection(deviceInfo.DbConnectionString))
                {
                    conn.Open();
                    new FileTransferRequestDb(conn).Add(fileRequest);
                }
            }
        }
    }
}
