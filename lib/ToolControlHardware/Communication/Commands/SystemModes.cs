namespace ToolControlHardware.Communication.Commands
{
    /// <summary>
    /// Firmware system mode, sent as the one payload byte of SYSTEM_MODE_CONTROL. Whether a mode
    /// keeps the box locked is given by <see cref="SystemModesExtensions.IsLockedMode"/>.
    /// </summary>
    public enum SystemModes : byte
    {
        Idle = 0x00,
        Lock = 0x01,
        Unlock = 0x02,
        Unlocked = Unlock,
        Secure = 0x03,
        Operations = 0x04,
        IdleInService = 0x05,
        Maintenance = 0x06,
        MaintenanceLocked = 0x07,
        smMaintenanceLocked = MaintenanceLocked,
        smMaintenanceUnlocked = 0x08,
        smProduction = 0x09,
        AbpBoxLocker = 0x0A,
        ABPBoxLockerLowPower = 0x0B,
        DrawerStateTraining = 0x0C,
        CameraCaptureWakeUp = 0x0D,
        EnterToolboxMode = 0x0E,
        OpenMode = 0x0F,
        CloseMode = 0x10,
        PowerDown = 0x11,
    }
}
