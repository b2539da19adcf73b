using ToolControlSystem.Wcf;

namespace ToolControlDatabase.DisplayClasses
{
    /// <summary>An issue of a tool as the screens show it: the issue record and the employee holding the tool.</summary>
    public class IssuedToolDisplay
    {
        public WcfIssuedTool IssuedTool { get; }
        public WcfEmployee Employee { get; }

        //---------------------------------------------------------------------------------------------
        internal IssuedToolDisplay(WcfIssuedTool issuedTool, WcfEmployee employee)
        {
            IssuedTool = issuedTool;
            Employee = employee;
        }
    }
}
