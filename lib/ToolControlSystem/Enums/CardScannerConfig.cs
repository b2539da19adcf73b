// Member names are those the first-commit callers in src/ use.
// Where callers use several names for one meaning, the names share one value.
namespace ToolControlSystem.Enums
{
    /// <summary>Which badge scanners the device listens to; 0 (no member) is all of them.</summary>
    public enum CardScannerConfig
    {
        // Only scans typed through the keyboard wedge.
        KeyboardOnly = 1
    }
}
