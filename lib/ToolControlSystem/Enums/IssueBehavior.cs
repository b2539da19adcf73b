// Member names are those the first-commit callers in src/ use.
// Where callers use several names for one meaning, the names share one value.
namespace ToolControlSystem.Enums
{
    /// <summary>Whether a master tool is issued on its own or as a kit of child tools.</summary>
    public enum IssueBehavior
    {
        Individual = 0,
        Kit = 1
    }
}
