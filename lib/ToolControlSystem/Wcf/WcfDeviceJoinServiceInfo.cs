using System.Runtime.Serialization;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// The service's answer to a device that starts joining it (IDeviceService.JoinServiceStart):
    /// where the device joins (its location, its own tool, its serial number there) and for which
    /// employee, whether the service holds a backup of the device, and how to reach the service.
    /// </summary>
    [DataContract]
    public class WcfDeviceJoinServiceInfo
    {
        [DataMember] public WcfServiceConnectionInfo ConnectionInfo { get; set; }
        /// <summary>True when the service holds a backup of a device at that location, which the device may restore.</summary>
        [DataMember] public bool BackupIsAvailable { get; set; }
        /// <summary>The serial number the device has at the service; null to keep its own.</summary>
        [DataMember] public string JoiningSerialNumber { get; set; }
        [DataMember] public int JoiningLocationId { get; set; }
        /// <summary>The employee whose credentials joined the device.</summary>
        [DataMember] public int JoiningEmployeeId { get; set; }
        /// <summary>The tool that stands for the device itself at the service.</summary>
        [DataMember] public int JoiningToolId { get; set; }

        //---------------------------------------------------------------------------------------------
        public string LogInfo()
        {
            return $"Join: serial '{JoiningSerialNumber}', location {JoiningLocationId}, tool {JoiningToolId}, " +
                   $"employee {JoiningEmployeeId}, backup available {BackupIsAvailable}, " +
                   $"service version '{ConnectionInfo?.SoftwareVersion}', streaming port {ConnectionInfo?.StreamingPort}";
        }
    }
}
