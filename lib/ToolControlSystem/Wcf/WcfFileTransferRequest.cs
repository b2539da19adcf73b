using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using ToolControlSystem.Enums;

namespace ToolControlSystem.Wcf
{
    /// <summary>A file the device and the service move between them: its kind and what names it.</summary>
    [DataContract]
    public class WcfFileTransferRequest
    {
        /// <summary>The row of the request in the device's FileTransferRequests queue; 0 until queued.</summary>
        [DataMember] public int ID { get; set; }
        [DataMember] public FileTypes Type { get; set; }
        [DataMember] public string FileName { get; set; }
        [DataMember] public string SerialNumber { get; set; }
        [DataMember] public int TypeIndex { get; set; }
        /// <summary>True: the service sends the file to the device; false: the device sends it to the service.</summary>
        [DataMember] public bool DownloadFromService { get; set; }
        /// <summary>The start of the time range a log or backup covers, if it covers one.</summary>
        [DataMember] public DateTime? StartTime { get; set; }
        /// <summary>The end of the time range a log or backup covers, if it covers one.</summary>
        [DataMember] public DateTime? EndTime { get; set; }
        /// <summary>When an image file was taken (UTC ticks); 0 for files that are not timestamped.</summary>
        [DataMember] public long TimeStampTicks { get; set; }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Throws ArgumentException when the request cannot be carried out: an unknown type, a
        /// negative index, a time range that ends before it starts, or a file name that is rooted,
        /// climbs out of its type's folder ("..") or holds characters no path may hold.
        /// </summary>
        public void Validate()
        {
            if (!Enum.IsDefined(typeof(FileTypes), Type))
            {
                throw new ArgumentException($"Unknown file type {(int)Type}: {LogInfo()}", nameof(Type));
            }
            if (TypeIndex < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(TypeIndex), TypeIndex, $"Negative type index: {LogInfo()}");
            }
            if (StartTime.HasValue && EndTime.HasValue && EndTime.Value < StartTime.Value)
            {
                throw new ArgumentException($"Time range ends before it starts: {LogInfo()}", nameof(EndTime));
            }
            if (!string.IsNullOrEmpty(FileName))
            {
                if (FileName.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || FileName.IndexOf(':') >= 0 ||
                    FileName[0] == '\\' || FileName[0] == '/' || Path.IsPathRooted(FileName))
                {
                    throw new ArgumentException($"File name is not a relative path: {LogInfo()}", nameof(FileName));
                }
                if (FileName.Split('\\', '/').Any(part => part == ".."))
                {
                    throw new ArgumentException($"File name leaves its folder: {LogInfo()}", nameof(FileName));
                }
            }
        }

        //---------------------------------------------------------------------------------------------
        public string LogInfo()
        {
            string range = StartTime.HasValue || EndTime.HasValue ? $", range {StartTime:o} - {EndTime:o}" : string.Empty;
            return $"request {ID}: {Type} index {TypeIndex}, file '{FileName}', serial '{SerialNumber}', " +
                   $"{(DownloadFromService ? "from" : "to")} service{range}";
        }
    }
}
