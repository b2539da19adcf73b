namespace ToolControlHardware.Communication.Commands
{
    /// <summary>
    /// Status byte of a board reply (<c>[cmd, status, data…]</c>, status at index 1). 0 is success
    /// under each of the names callers use.
    /// </summary>
    public enum HardwareResponseCodes : byte
    {
        OK = 0,
        SUCCESS = OK,
        Success = OK,
        UnsolicitedResponse = 1,
        OpenTimedOut = 2,
        TrainingModeOffError = 3,
        CameraRoiError = 4,
    }
}
