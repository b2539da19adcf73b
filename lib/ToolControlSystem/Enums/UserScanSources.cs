// Member names are those the first-commit callers in src/ use.
// Where callers use several names for one meaning, the names share one value.
namespace ToolControlSystem.Enums
{
    /// <summary>Where a user scan (badge, barcode, key entry) came from.</summary>
    public enum UserScanSources
    {
        Keypad = 0,
        ComputerBadgeReader = 1,
        DoorBadgeReader = 2,
        Rfid1 = 3,
        ScannerGun = 4,

        BarCode = 5,
        Barcode = BarCode,

        WebTool = 6
    }
}
