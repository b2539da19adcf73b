namespace ToolControlHardware.Communication.Commands
{
    /// <summary>
    /// Code byte of a 3-byte battery control health record <c>[code, valueLo, valueHi]</c>.
    /// </summary>
    public enum PeripheralHealthCodes : byte
    {
        Unused = 0,
        FirmwareVersion = 1,
        SystemClockRegister = 2,
        BatteryStatus = 3,
        ChgdisBits = 4,
        Temperature = 5,
        ChargeLevel = 6,
        ChargeCapacity = 7,
        ManufacturingDateLow = 8,
        SerialNumberLow = 9,
        SafetyStatus = 10,
        ChargingStatus = 11,
    }
}
