// Member names are those the first-commit callers in src/ use.
// Where callers use several names for one meaning, the names share one value.
namespace ToolControlSystem.Enums
{
    /// <summary>How a pocket's signature was trained.</summary>
    public enum PocketTrainingTypes
    {
        FullSignature = 0,
        QuickToolBoxUpdate = 1,
        Tap = 2
    }
}
