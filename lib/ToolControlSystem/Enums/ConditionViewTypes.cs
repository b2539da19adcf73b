// Member names are those the first-commit callers in src/ use.
// Where callers use several names for one meaning, the names share one value.
namespace ToolControlSystem.Enums
{
    /// <summary>How a tool display shows its condition.</summary>
    public enum ConditionViewTypes
    {
        Normal = 0
    }
}
