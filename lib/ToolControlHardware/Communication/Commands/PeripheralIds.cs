namespace ToolControlHardware.Communication.Commands
{
    /// <summary>
    /// First byte of a battery control health report: the device it describes. Battery slot n
    /// (1 to 6) reports as <c>Battery1 + n - 1</c>.
    /// </summary>
    public enum PeripheralIds : byte
    {
        BatteryControlBoard1 = 1,
        BatteryControlBoard2 = 2,
        Battery1 = 3,
    }
}
