// Member names are those the first-commit callers in src/ use.
// Where callers use several names for one meaning, the names share one value.
namespace ToolControlSystem.Enums
{
    /// <summary>How an audit is confirmed; 0 (no member) is confirmation by drawer.</summary>
    public enum AuditConfirmationTypes
    {
        // Each tool is confirmed on its own.
        Single = 1
    }
}
