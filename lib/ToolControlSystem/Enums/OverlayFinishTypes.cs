// Member names are those the first-commit callers in src/ use.
// Where callers use several names for one meaning, the names share one value.
namespace ToolControlSystem.Enums
{
    /// <summary>How an overlay ended: completed, skipped, or cancelled for one of several reasons.</summary>
    public enum OverlayFinishTypes
    {
        OperationCompleted = 0,
        OperationSkipped = 1,
        Operator = 2,
        Other = 3,
        OverlayLogout = 4,
        Timeout = 5,
        UpdateError = 6,
        FinishedFailure = 7,
        CancelOperationComplete = 8,
        DashboardExit = 9
    }
}
