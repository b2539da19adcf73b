using ToolControlSystem;
using ToolControlSystem.Enums;

namespace ToolControlGUI.Diagnostics
{
    /// <summary>
    /// A diagnostics row whose outcome's kind the step decides itself (e.g. passed with a warning)
    /// instead of reading it from the condition code.
    /// </summary>
    public class DiagnosticsCustomCurrentStateTestMonitor : DiagnosticTestMonitor
    {
        //---------------------------------------------------------------------------------------------
        /// <param name="key">Which step the row is.</param>
        /// <param name="title">The row's title.</param>
        /// <param name="location">The location its outcome names.</param>
        public DiagnosticsCustomCurrentStateTestMonitor(int key, string title, ConditionLocations location)
            : base(key, title, location)
        {
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Finishes the row with the condition and the kind of outcome given; the outcome is logged.</summary>
        public void Finish(ConditionCodes condition, DiagnosticsTestStateValues state, string details = null)
        {
            Complete(new ConditionInfo(condition, Location, details), state, true);
        }
    }
}
