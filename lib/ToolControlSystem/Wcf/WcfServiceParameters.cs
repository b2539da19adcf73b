using System.Runtime.Serialization;
using ToolControlSystem.Enums;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// Parameters the service sets for all its devices. A member left null means the service has not
    /// set it and the device's own default applies.
    /// </summary>
    [DataContract]
    public class WcfServiceParameters
    {
        /// <summary>Text shown on the log-in screen.</summary>
        [DataMember] public string DeviceBanner { get; set; }
        [DataMember] public CardScannerConfig? CardScannerConfig { get; set; }
        /// <summary>Minutes after which an issued tool is past due; 0 turns past-due flagging off.</summary>
        [DataMember] public int? IssuedToolsPastDueTimeLength { get; set; }
        /// <summary>Seconds the battery control board waits before it removes power at shutdown.</summary>
        [DataMember] public int? DeviceBatteryControlShutdownDelaySeconds { get; set; }

        //---------------------------------------------------------------------------------------------
        internal string LogInfo()
        {
            return $"{nameof(CardScannerConfig)}={CardScannerConfig?.ToString() ?? "(null)"}; " +
                   $"{nameof(IssuedToolsPastDueTimeLength)}={IssuedToolsPastDueTimeLength?.ToString() ?? "(null)"}; " +
                   $"{nameof(DeviceBatteryControlShutdownDelaySeconds)}={DeviceBatteryControlShutdownDelaySeconds?.ToString() ?? "(null)"}; " +
                   $"{nameof(DeviceBanner)}={DeviceBanner ?? "(null)"}";
        }
    }
}
