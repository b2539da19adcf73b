using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using ToolControlDatabase;
using ToolControlDatabase.Update;
using ToolControlDevice.Hardware.CameraBoard;
using ToolControlOperations.FileTransfer;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware.Toolbox
{
    ///<summary>Class for writing out images to disk so that later on they can be formatted into an Archive Images file easily.</summary>
    public static class ArchiveImageSaver
    {
        /// <summary>
        /// A PropertyItem has no public constructor, so one uninitialized instance is created and
        /// reused for every tag written.
        /// </summary>
        private static readonly PropertyItem mPropertyItemTemplate =
            (PropertyItem)FormatterServices.GetUninitializedObject(typeof(PropertyItem));
        

        ///<summary>Write the speciifed set of Drawer Images out to disk.</summary>
        ///<returns>The number of images written</returns>
        public static int SaveImageSet(IEnumerable<DrawerImageData> imageSet, IDeviceInfo deviceInfo,
            DateTime timeStamp, CameraCalibrationData calData, int? imageQualityOverride = null, string directoryPathOverride = null)
        {
            // JPEG quality comes from the override when it is given, otherwise from the device's
            // archive quality setting.
            EncoderParameters encoderParams = new EncoderParameters(1);
            int quality = imageQualityOverride ?? deviceInfo.DeviceConfig.ArchiveImageQuality;
            encoderParams.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
            // First throws if no JPEG encoder is installed.
            ImageCodecInfo jpegEncoder = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
            int imageCount = 0;
            foreach (DrawerImageData image in imageSet)
            {

                // Make a bogus Transfer Request type object so the arhive image file ops class will
                // do the file's name correctly for us
                WcfFileTransferRequest requestBody = new WcfFileTransferRequest
                    {
                        Type = FileTypes.ArchiveImages,
                        FileName = ArchiveImageFileOps.GetFileName(timeStamp, deviceInfo.Device.SerialNumber, image.Drawer, image.IsClosedImage),
                        DownloadFromService = false, TimeStampTicks = timeStamp.Ticks
                    };
                // The file name and folder come from the archive file rules through this locator,
                // so saved files match what the archive upload expects.
                FileTypesLocator locator = new FileTypesLocator(requestBody, null, false);

                string fullDirectory = directoryPathOverride ?? locator.Directory;
                if (!Directory.Exists(fullDirectory))
                {
                    Directory.CreateDirectory(fullDirectory);
                }

                AttachMetaDataToImage(image, deviceInfo, calData);
                image.DecodedImage.Save(Path.Combine(fullDirectory, locator.FileName), jpegEncoder, encoderParams);
                
                // An upload request is queued only for the default folder; images saved to an
                // override directory are written to disk but never queued.
                if (directoryPathOverride == null)
                {
                    using (var db = DalFactory.GetDbConnection(deviceInfo.DbConnectionString))
                    {
                        db.Open();
                        new FileTransferRequestDb(db).Add(requestBody);
                    }
                }

                imageCount++;
            }
            return imageCount;
        }

        /// <summary>
        /// Writes the device, drawer and open/closed state into tag 270 and, when calibration is
        /// given, the fiducial spacing into two more tags.
        /// </summary>
        private static void AttachMetaDataToImage(DrawerImageData image, IDeviceInfo deviceInfo, CameraCalibrationData calData)
        {
            // Because the template is shared, these writes are not safe to run from several
            // threads at once.
            const int dateTimeTag = 270;
            const int subsecTag = 37510;

            mPropertyItemTemplate.Id = dateTimeTag;
            mPropertyItemTemplate.Type = 2;
            // Type 2 is an ASCII tag, which needs the terminating null counted in Len.
            mPropertyItemTemplate.Value = Encoding.UTF8.GetBytes(string.Format("{0} drawer {1} {2}\0",
                deviceInfo.Device.SerialNumber, image.Drawer, image.IsClosedImage ? "closed" : "open"));
            mPropertyItemTemplate.Len = mPropertyItemTemplate.Value.Length;
            image.DecodedImage.SetPropertyItem(mPropertyItemTemplate);

            if (calData != null)
            {
                // Drawers are numbered from 1, so drawer 1 uses index 0 of the calibration data.
                float spacing = calData.DrawerCalData[image.Drawer - 1].FidSpacingInPixels;
                // We only have 3 decimal places precision for subseconds tag datetime
                var shortenedSpacing = spacing;


                // We don't know what the spacing will be yet, but some other kind of XML string is Exif tag value
                // So based on 
                // http://www.cipa.jp/std/documents/e/DC-004_E.pdf
                // section 2.4.5.8 Exif Tag and 2.4.6.3 Ancillary Tags table 42
                // Appendix C.3 Description of Each Data
                // I'm going to assume that my value doesn't need to be parsed like other EXIF tags
                // and will just use it as a string, but I'll make it UTF8
                mPropertyItemTemplate.Id = subsecTag;
                mPropertyItemTemplate.Type = 2;
                // The spacing is rounded to three decimals in text, so a spacing of 12.34567 is
                // stored as "12.346".
                mPropertyItemTemplate.Value = Encoding.UTF8.GetBytes(string.Format("{0:0.000}\0", shortenedSpacing));
                mPropertyItemTemplate.Len = mPropertyItemTemplate.Value.Length;
                image.DecodedImage.SetPropertyItem(mPropertyItemTemplate);

                // RangeWidth Exif standard tag
                mPropertyItemTemplate.Id = 2;
                mPropertyItemTemplate.Type = 1;
                // The full float is also stored as 4 raw bytes, keeping the precision that the
                // text form rounds off.
                mPropertyItemTemplate.Value = BitConverter.GetBytes(spacing);
                mPropertyItemTemplate.Len = mPropertyItemTemplate.Value.Length;
                image.DecodedImage.SetPropertyItem(mPropertyItemTemplate);
            }
        }
    }
}
