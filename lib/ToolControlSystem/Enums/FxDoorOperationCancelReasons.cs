// Member names are those the first-commit callers in src/ use.
// Where callers use several names for one meaning, the names share one value.
namespace ToolControlSystem.Enums
{
    /// <summary>Why a kiosk door operation ended early: a reason the user picked or one the hardware reported.</summary>
    public enum FxDoorOperationCancelReasons
    {
        // No reason reported.
        None = 0,
        NoReason = None,

        // The user cancelled; delivery and receive test UserCanceled apart from Cancel.
        Cancel = 1,
        User_Cancel = Cancel,
        UserCanceled = 36,

        // The prompt timed out waiting for the user.
        Timeout = 2,
        OverlayTimeout = Timeout,

        // The door did not open.
        DoorNotOpening = 3,
        DoorFail = DoorNotOpening,

        AllDoorsClosed = 4,
        BagNotInCompartment = 5,
        Button1 = 6,
        Button2 = 7,
        Button3 = 8,
        Button4 = 9,
        Cabinet = 10,
        ClosingDoorTimeout = 11,
        ConfirmManualTag = 12,
        DoorClosedTooQuickly = 13,
        DoorWillNotClose = 14,
        Door_Open_User_Cancel = 15,
        Equipment = 16,
        EquipmentTimeout = 17,
        Faulted_Door = 18,
        ItemSelectedAccidentally = 19,
        Latch_Failure = 20,
        LidOpened = 21,
        Limits = 22,
        MaintenanceError = 23,
        OpeningDoorTimeout = 24,
        OperatorError = 25,
        ReadingTagProblem = 26,
        TagNotAttached = 27,
        TagReadXTimes = 28,
        TcmError = 29,
        TimedOutWaitingForUserToCloseDoor = 30,
        Timeout_Door_Closed = 31,
        Timeout_No_Door_Open = 32,
        WrongDoorOpened = 33,
        // Another operation holds the door.
        DoorConflicted = 34,
        // The door was opened with nobody at the kiosk to use it.
        DoorOpenedWithoutUser = 35
    }
}
