// Member names are those the first-commit callers in src/ use.
// Where callers use several names for one meaning, the names share one value.
namespace ToolControlSystem.Enums
{
    /// <summary>The outcome of one diagnostics test.</summary>
    public enum DiagnosticsTestStateValues
    {
        Success = 0,
        SuccessWithWarning = 1,
        Warning = 2,
        Failure = 3
    }
}
