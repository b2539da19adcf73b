namespace ToolControlHardware.Communication.Commands
{
    /// <summary>
    /// First payload byte of a ReportErrorState message. For <see cref="SMBusCommError"/> the
    /// second byte is an <see cref="SMBusCommErrorCodes"/> value.
    /// </summary>
    public enum ReportErrorStateErrors : byte
    {
        SMBusCommError = 1,
        FrontKeyPressed = 2,
        UnknownHWTripEvent = 3,
        COBRotFromNominalPosition = 4,
        StartupLockStateIsUnlocked = 5,
        LockCycleDetectedUnexpectedLock = 6,
    }
}
