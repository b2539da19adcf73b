namespace ToolControlHardware.Communication.Commands
{
    /// <summary>
    /// Second payload byte of a ReportErrorState SMBusCommError message: the battery board's SMBus
    /// error code. No code is acted on; the value is only logged (by number).
    /// </summary>
    public enum SMBusCommErrorCodes : byte
    {
    }
}
