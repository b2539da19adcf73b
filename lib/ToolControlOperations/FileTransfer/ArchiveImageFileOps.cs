using System;
using System.Globalization;

namespace ToolControlOperations.FileTransfer
{
    /// <summary>
    /// The names of the archive images a device sends to the service: the drawer images a toolbox
    /// takes when a session ends and the security images of a portal. A name holds the device's
    /// serial number and the time (UTC, to the millisecond) the images were taken; a session sent
    /// to the service carries the same time text (<see cref="GetTimeStampString"/>), so the service
    /// finds the images of a session by it.
    /// </summary>
    public static class ArchiveImageFileOps
    {
        private const string TIME_STAMP_FORMAT = "yyyyMMdd_HHmmss_fff";
        private const string IMAGE_EXTENSION = ".jpg";

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The time as it appears in archive image names, e.g. "20240307_140509_123"; a local time
        /// is taken to UTC first, a time of unspecified kind counts as UTC.
        /// </summary>
        public static string GetTimeStampString(DateTime timeStamp)
        {
            DateTime utc = timeStamp.Kind == DateTimeKind.Local ? timeStamp.ToUniversalTime() : timeStamp;
            return utc.ToString(TIME_STAMP_FORMAT, CultureInfo.InvariantCulture);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The name of a drawer's image in a toolbox archive, e.g.
        /// "A12BC345_20240307_140509_123_D03_closed.jpg".
        /// </summary>
        public static string GetFileName(DateTime timeStamp, string serialNumber, int drawer, bool isClosedImage)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}_{1}_D{2:00}_{3}{4}", serialNumber, GetTimeStampString(timeStamp),
                drawer, isClosedImage ? "closed" : "open", IMAGE_EXTENSION);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The name of a single archive image (a portal's security image), e.g. "A12BC345_20240307_140509_000.jpg".</summary>
        public static string GetFileName(DateTime timeStamp, string serialNumber)
        {
            return $"{serialNumber}_{GetTimeStampString(timeStamp)}{IMAGE_EXTENSION}";
        }
    }
}
