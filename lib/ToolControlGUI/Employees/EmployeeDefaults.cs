using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlGUI.Employees
{
    /// <summary>Employees that stand for no real person.</summary>
    public static class EmployeeDefaults
    {
        /// <summary>
        /// The employee of a display nobody is logged in to (the device itself: ID -1). Always the
        /// same instance, so it can be compared by reference.
        /// </summary>
        public static WcfEmployee EmployeeLocked { get; } = new WcfEmployee
        {
            Id = -1,
            FirstName = string.Empty,
            LastName = GUIStrings.Locked,
            DisplayName = GUIStrings.Locked
        };
    }
}
