namespace ToolControlGUI.Tools.Filters
{
    /// <summary>The filter a tool search starts with, chosen by the button of the tool list that opened it.</summary>
    public enum FilterInventoryPreActivateModes
    {
        /// <summary>No filter: every tool.</summary>
        None = 0,

        /// <summary>The tools that are issued.</summary>
        IssuedTools = 1,

        /// <summary>The tools that show an alerting status.</summary>
        AlertedTools = 2,

        /// <summary>The tools waiting for a verification.</summary>
        VerificationNeeded = 3
    }
}
