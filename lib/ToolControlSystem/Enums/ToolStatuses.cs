// Member names are those the first-commit callers in src/ use.
// Where callers use several names for one meaning, the names share one value.
namespace ToolControlSystem.Enums
{
    /// <summary>
    /// The status types a tool or a device can carry; a value is the status type id
    /// (WcfToolStatus.StatusID): from 1, and below 256.
    /// </summary>
    public enum ToolStatuses
    {
        InService = 1,
        Issued = 2,
        IssuedPassedDueTime = 3,
        IsOutOfService = 4,
        Removed = 5,

        // Wrong tool in the pocket.
        Incorrect = 6,
        Wrong = Incorrect,

        NeedsConfirm = 7,
        NeedsConfirmed = NeedsConfirm,

        NeedsConfirmVerify = 8,
        NeedsVerified = NeedsConfirmVerify,

        // The device has lost its connection to the service.
        CommunicationError = 9,
        StatusLostCommunications = CommunicationError,

        Offline = 10,
        OFFLINE = Offline,

        ONLINE = 11,
        ACTIONREQUIRED = 12,
        LOW_BATTERY = 13,
        CRITICAL_BATTERY = 14,
        Carrier_Returics_Auto = 15,
        Drawer = 16,
        Invalid_Tool_Return_Location = 17,
        MaintenanceOverdue = 18,
        MaintenanceWarning = 19,
        NeedsRestock = 20,
        Relocate_For_Reatlas = 21,
        ReturnToolBox = 22,
        StatusNotFunctioning = 23,
        ToolReplacement = 24,
        ToolboxOpenReadyToScan = 25,
        ToolboxUnlocked = 26,
        ToolboxUnsecured = 27,
        Update_Information_Requested = 28
    }
}
