using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using ToolControlSystem.Enums;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// The device's own settings and running status, as read from the DeviceParameters table (see
    /// <see cref="ParameterNamesDevice"/>), plus the service-wide parameters and the hardware
    /// configuration worked out from the serial number at start-up.
    /// </summary>
    [DataContract]
    public class WcfDeviceParameters
    {
        private List<WcfDevicePrinter> mPrinters = new List<WcfDevicePrinter>();

        [DataMember] public string SerialNumber { get; set; }
        [DataMember] public string ServiceUrl { get; set; }
        /// <summary>-1 when no port is stored.</summary>
        [DataMember] public int ServicePort { get; set; }
        [DataMember] public bool ServiceUseHttps { get; set; }
        [DataMember] public DateTime? FileSyncTimeStamp { get; set; }
        [DataMember] public DeviceHardwareTypes HardwareConfig { get; set; }
        [DataMember] public BatteryControlConfig RechargeableHardwareConfig { get; set; }
        [DataMember] public int LockDelayCount { get; set; }
        [DataMember] public int UnlockDelayCount { get; set; }
        [DataMember] public bool Locked { get; set; }
        [DataMember] public bool ProperShutdown { get; set; }
        /// <summary>UTC time of the last heartbeat.</summary>
        [DataMember] public DateTime HeartbeatTime { get; set; }
        [DataMember] public int? LoggedInEmployeeId { get; set; }
        [DataMember] public string LastEmployeeAccessName { get; set; }
        [DataMember] public int ServiceLockoutFailedAttempts { get; set; }
        [DataMember] public string ResumeJoinServiceToken { get; set; }
        [DataMember] public string ResumeJoinServiceToken2 { get; set; }
        /// <summary>0 = badge, 1 = user name and hashed password; null when no join is to be resumed.</summary>
        [DataMember] public int? ResumeJoinServiceCredentialType { get; set; }
        [DataMember] public string RfidDiagnosticTag { get; set; }
        [DataMember] public string RfidReaderConfig { get; set; }
        [DataMember] public int RfidReadTimeMilliSecs { get; set; }
        [DataMember] public int? SecondaryBadgeReaderDeviceID { get; set; }
        [DataMember] public bool ZoomIDEnabled { get; set; }
        [DataMember] public WcfServiceParameters ServiceParameters { get; set; }
        /// <summary>Door and latch layout of a tool return kiosk; loaded from the kiosk preferences file, not the database.</summary>
        [DataMember] public FxSetupInfo ToolReturnSetup { get; set; }

        [DataMember]
        private List<WcfDevicePrinter> Printers
        {
            get => mPrinters;
            set => mPrinters = value ?? new List<WcfDevicePrinter>();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The station's printer assignments (Id = printer type, DisplayName = printer name). The
        /// list itself is returned, so adding to it assigns a printer.
        /// </summary>
        public List<WcfDevicePrinter> GetPrinters()
        {
            return mPrinters;
        }

        //---------------------------------------------------------------------------------------------
        public void ClearPrinters()
        {
            mPrinters.Clear();
        }

        //---------------------------------------------------------------------------------------------
        public string LogInfo()
        {
            return $"DeviceParameters: {nameof(SerialNumber)}={SerialNumber ?? "(null)"}; {nameof(HardwareConfig)}={HardwareConfig}; " +
                   $"{nameof(RechargeableHardwareConfig)}={RechargeableHardwareConfig}; Service={(ServiceUseHttps ? "https" : "http")}://{ServiceUrl}:{ServicePort}; " +
                   $"{nameof(Locked)}={Locked}; {nameof(ProperShutdown)}={ProperShutdown}; {nameof(HeartbeatTime)}={HeartbeatTime:o}; " +
                   $"{nameof(LoggedInEmployeeId)}={LoggedInEmployeeId?.ToString() ?? "(null)"}; {nameof(LockDelayCount)}={LockDelayCount}; " +
                   $"{nameof(UnlockDelayCount)}={UnlockDelayCount}; {nameof(RfidReadTimeMilliSecs)}={RfidReadTimeMilliSecs}; " +
                   $"{nameof(RfidDiagnosticTag)}={RfidDiagnosticTag}; {nameof(SecondaryBadgeReaderDeviceID)}={SecondaryBadgeReaderDeviceID?.ToString() ?? "(null)"}; " +
                   $"{nameof(ZoomIDEnabled)}={ZoomIDEnabled}; ResumeJoin={(ResumeJoinServiceCredentialType.HasValue ? "pending" : "none")}; " +
                   $"Printers={string.Join(",", mPrinters.Select(p => $"{p.Id}:{p.DisplayName}"))}; " +
                   $"{nameof(ServiceParameters)}: {ServiceParameters?.LogInfo() ?? "(null)"}";
        }
    }
}
