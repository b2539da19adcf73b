// Member names are those the first-commit callers in src/ use.
// Where callers use several names for one meaning, the names share one value.
namespace ToolControlSystem.Enums
{
    /// <summary>How insistently the device repeats its audio alerts.</summary>
    public enum AudioAlertLevel
    {
        None = 0,
        Demanding = 1
    }
}
