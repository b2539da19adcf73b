// Member names are those the first-commit callers in src/ use.
// Where callers use several names for one meaning, the names share one value.
namespace ToolControlSystem.Enums
{
    /// <summary>Whether a configured condition check is in force.</summary>
    public enum ConditionState
    {
        Disabled = 0
    }
}
