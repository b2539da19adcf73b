// Member names are those the first-commit callers in src/ use.
// Where callers use several names for one meaning, the names share one value.
namespace ToolControlSystem.Enums
{
    /// <summary>The device parameters that can be written one at a time.</summary>
    public enum ParameterNamesDevice
    {
        SerialNumber = 0,
        DeviceSerialNumber = SerialNumber,

        // The lock and unlock delays (the legacy import calls them delay times).
        LockDelayCount = 1,
        DoorLockingDelayTimeMiliSecs = LockDelayCount,
        UnlockDelayCount = 2,
        DoorUnlockingDelayTimeMiliSecs = UnlockDelayCount,

        RfidReadTimeMilliSecs = 3,
        RFIDReadTimeMilliSecs = RfidReadTimeMilliSecs,

        // Whether the device is locked.
        Locked = 4,
        ToolRoom_Boolean_IsLocked = Locked,

        DeviceEnrolled = 5,
        LastAccessEmployeeName = 6,
        ResumeJoinCredentialsToken = 7,
        ResumeJoinCredentialsToken2 = 8,
        RfidDiagnosticTag = 9,
        RfidReaderConfig = 10,
        SecondaryBadgeReaderDeviceID = 11,
        ServicePrimaryJoinServiceUrl = 12,
        ServiceSecureCredentials = 13,
        ShutdownAndLatestStatus = 14,

        // Read into WcfDeviceParameters.ZoomIDEnabled; restored from the service's backup.
        ZoomIDEnabled = 15,
        // The station's printer assignments (printer name, printer type), written by the printer editor.
        LabelPrinter = 16,
        ReceiptPrinter = 17
    }
}
