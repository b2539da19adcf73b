// Member names are those the first-commit callers in src/ use.
// Where callers use several names for one meaning, the names share one value.
// Values index IDeviceInfo.CurrentEmployeePermissionsAtDevice.
namespace ToolControlSystem.Enums
{
    public enum Permissions
    {
        Administrator = 0,
        DateTimeSetup = 1,
        Device_DeviceAuditApproval = 2,
        Device_TestRfidScan = 3,
        Diagnostics = 4,
        DropOffBehalfOfOthers = 5,
        FrontDoorUnlockBypass = 6,
        HostCommandsChangeConfigTracking = 7,
        Maintenance = 8,
        MAINTENANCE_DEBUG = 9,
        MAINTENANCE_SETUP = 10,
        ManageCalibration = 11,
        ManageTrackingBags = 12,
        PortalEditDashboard = 13,
        PortalModify = 14,
        PrinterSetup = 15,
        RfidTagDiagnostics = 16,
        Service = 17,
        ServiceConnection = 18,
        SshService = 19,
        ToolControlChangeFoam = 20,
        ToolCourier = 21,
        ToolDropOff = 22,
        O_IssuedToolLockOutDelegation = 23,
        O_BiometricAccess = 24,
        UnlockDevice = 25,
        ClearNeedsConfirm = 26,
        ToolToolStatusClear = 27,
        NetworkAdministration = 28,
        ToolCrib_ValidCredential_Hardcoded = 29,
        SystemTech = 30,

        // Train a single tool into its pocket, and replace the tool in a pocket (DeviceToolChangeVM
        // checks them by number).
        SingleToolTraining = 4010,
        ReplaceToolInPocket = 4990,

        // Change the service connection.
        ServiceConnect = ServiceConnection,

        // The administrator role of the IT menu.
        SystemAdmin = Administrator
    }
}
