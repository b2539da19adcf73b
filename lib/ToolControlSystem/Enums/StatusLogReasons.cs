// Member names are those the first-commit callers in src/ use.
// Where callers use several names for one meaning, the names share one value.
namespace ToolControlSystem.Enums
{
    /// <summary>The reason logged with a tool status change.</summary>
    public enum StatusLogReasons
    {
        None = 0,
        NoReason = None,

        MultipleOptions = 1,
        ReportedMissing = 2,
        ReturnNotConfirmed = 3
    }
}
