namespace ToolControlHardware.Communication.Commands
{
    /// <summary>
    /// Message ids of the board protocols (lock boards, camera boards, battery control board,
    /// portal control board, DralaNix CBI). Sent as the 16-bit little-endian command field of an
    /// <see cref="EE_CommandWrapper"/> packet. Ids that get a <c>[cmd, status, data…]</c> reply fit
    /// in one byte, because the reply echoes the id in its first byte. Bootloader replies are the
    /// request id with <see cref="ACK"/> set (<c>ACK | cmd</c>); a refused request is answered with
    /// <see cref="NAK"/> and the payload <c>[cmd, HardwareResponseCodes]</c>. Where callers use two
    /// names for one message, the names share one value.
    /// </summary>
    public enum HardwareCommands : ushort
    {
        // Replies and board reports
        responseReceivedSuccess = 0x01,
        CommandResponse = responseReceivedSuccess,
        ReportErrorState = 0x02,
        DrawerOpenCloseEvent = 0x05,
        GetLockBoardHealthStatus = 0x0D,
        GetBatteryControlStatusRsp = 0x0E,
        frontSensorPressed = 0x10,
        utBadDrawerScan = 0x11,
        LearnCurrentSpeed = 0x12,
        LearnCurrentRetractCurrent = 0x13,
        LearnCurrentExtendSteadyState = 0x14,
        LearnCurrentExtendBreakawayCurrent = 0x15,
        LearnCurrentBreakawayTime = 0x16,

        // Lock board / battery control board requests
        SYSTEM_MODE_CONTROL = 0x03,
        GET_LOCK_STATE = 0x04,
        SET_LOCK_DELAYS = 0x06,
        SET_LED_STATE = 0x07,
        SELF_TEST_MODE_CONTROL = 0x08,
        DOOR_LOCK_CONTROL = 0x09,
        lockBox = 0x0A,
        DoorStatus = 0x0B,
        DoorStatusAck = 0x0C,
        POWER_OFF = 0x17,
        SET_BATTERY_EJECT_MODE = 0x18,
        GET_SMB_REGISTER = 0x19,
        /// <summary>Battery control board: the locker's power relay, payload [0 = open (power off), 1 = closed].</summary>
        SET_RELAY_STATE = 0x1A,

        // Camera boards
        SET_CAMERA_POWER_STATE = 0x20,
        SET_CAMERA_ID = 0x21,
        CAMERA_CONFIG = 0x22,
        CameraOptions = 0x23,
        CameraSettings = 0x24,
        CameraStatus = 0x25,
        CameraFlashWrite = 0x26,
        DefineROI = 0x27,
        CameraToolDetect = 0x28,
        CameraTagDetect = 0x29,
        CameraImageData = 0x2A,
        CameraImageComplete = 0x2B,
        CameraTakeImage = 0x2C,
        CameraCalData = 0x2D,
        CameraReportCalData = 0x2E,
        CameraReportDewarpAverages = 0x2F,
        CameraDewarpAverages = 0x30,
        CameraCanvasOffsets = 0x31,
        CameraCutInValues = 0x32,
        CameraAuditImageOptions = 0x33,
        CameraDrawerTrainingState = 0x34,
        CameraDrawerData = 0x35,

        // Bootloaders (legacy names and lock board PI names)
        BootloaderStatus = 0x40,
        REQUEST_BOOT_STATUS = BootloaderStatus,
        BootloaderExecute = 0x41,
        EXECUTE_APP = BootloaderExecute,
        BootloaderErase = 0x42,
        BootloaderProgram = 0x43,
        DATA_TO_INITIATE_UPDATE = 0x44,
        BEGIN_SELF_UPDATE = 0x45,

        // Portal control board
        HARDWARE_COMMAND_CBI_POLL_REQUEST = 0x63,
        CtrlBoardStatusQuery = HARDWARE_COMMAND_CBI_POLL_REQUEST,
        HARDWARE_COMMAND_CBI_SEND_REQUEST = 0x64,
        CtrlBoardAlarmQuery = HARDWARE_COMMAND_CBI_SEND_REQUEST,
        HARDWARE_COMMAND_CBI_SEND_COMMAND = 0x65,
        CtrlBoardCommandQuery = HARDWARE_COMMAND_CBI_SEND_COMMAND,
        HARDWARE_COMMAND_CBI_SEND_ACK = 0x66,

        // DralaNix CBI latch board (ASCII lines)
        DRALANIX_LATCH_INTERFACE = 0x70,
        DralaNix_Command_Response = 0x71,

        // Acknowledgements
        NAK = 0x4000,
        ACK = 0x8000,
        BootloaderStatusResponse = ACK | BootloaderStatus,
        BootloaderEraseResponse = ACK | BootloaderErase,
        BootloaderProgramResponse = ACK | BootloaderProgram,
    }
}
