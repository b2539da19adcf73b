using System.Runtime.Serialization;
using ToolControlSystem.Enums;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// The configuration the service assigns to a location, one row of the Configs table keyed by
    /// <see cref="LocationId"/>. A device runs with the config applied to its location: its own, or
    /// else the nearest ancestor location's, or else <see cref="GetDefault"/>.
    /// </summary>
    [DataContract]
    public class WcfConfig
    {
        /// <summary>Image quality used when no config is stored.</summary>
        private const int DEFAULT_ARCHIVE_IMAGE_QUALITY = 75;

        [DataMember] public int LocationId { get; set; }
        [DataMember] public Languages Language { get; set; }
        [DataMember] public AudioAlertLevel AudioAlertLevel { get; set; }
        [DataMember] public IssuedToolLockOutMode IssuedToolLockOut { get; set; }
        /// <summary>JPEG quality (0-100) of archived drawer images.</summary>
        [DataMember] public int ArchiveImageQuality { get; set; }
        [DataMember] public bool ReturnOthersToolPrompt { get; set; }
        [DataMember] public bool CompleteDrawerOpenForce { get; set; }
        [DataMember] public bool CompleteCribSessionOnBadgeScan { get; set; }
        /// <summary>Seconds of inactivity before a tool crib session ends; 0 = never.</summary>
        [DataMember] public int CribSessionTimeoutSeconds { get; set; }
        /// <summary>Seconds of inactivity before a portal session ends; 0 = never.</summary>
        [DataMember] public int PortalSessionTimeoutSeconds { get; set; }
        [DataMember] public ConditionState LogOutAlertWarning { get; set; }

        /// <summary>Which drawer images the cameras keep.</summary>
        [DataMember] internal ImageStorageOptions ImageStorage { get; set; }

        //---------------------------------------------------------------------------------------------
        /// <summary>The config a device uses at that location when none is stored for it or its ancestors.</summary>
        public static WcfConfig GetDefault(int locationId)
        {
            return new WcfConfig
            {
                LocationId = locationId,
                Language = Languages.English,
                AudioAlertLevel = AudioAlertLevel.None,
                IssuedToolLockOut = IssuedToolLockOutMode.Off,
                ArchiveImageQuality = DEFAULT_ARCHIVE_IMAGE_QUALITY,
                ReturnOthersToolPrompt = false,
                CompleteDrawerOpenForce = false,
                CompleteCribSessionOnBadgeScan = false,
                CribSessionTimeoutSeconds = 0,
                PortalSessionTimeoutSeconds = 0,
                ImageStorage = ImageStorageOptions.BestImages
            };
        }

        //---------------------------------------------------------------------------------------------
        public ImageStorageOptions GetImageStorageOptions()
        {
            return ImageStorage;
        }

        //---------------------------------------------------------------------------------------------
        public string LogInfo()
        {
            return $"Config for location {LocationId}: {nameof(Language)}={Language}; {nameof(AudioAlertLevel)}={AudioAlertLevel}; " +
                   $"{nameof(IssuedToolLockOut)}={IssuedToolLockOut}; {nameof(ArchiveImageQuality)}={ArchiveImageQuality}; " +
                   $"ImageStorageOptions={ImageStorage}; {nameof(ReturnOthersToolPrompt)}={ReturnOthersToolPrompt}; " +
                   $"{nameof(CompleteDrawerOpenForce)}={CompleteDrawerOpenForce}; {nameof(CompleteCribSessionOnBadgeScan)}={CompleteCribSessionOnBadgeScan}; " +
                   $"{nameof(CribSessionTimeoutSeconds)}={CribSessionTimeoutSeconds}; {nameof(PortalSessionTimeoutSeconds)}={PortalSessionTimeoutSeconds}; " +
                   $"{nameof(LogOutAlertWarning)}={LogOutAlertWarning}";
        }
    }
}
