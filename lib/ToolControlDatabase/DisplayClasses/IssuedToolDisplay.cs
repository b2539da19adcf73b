using ToolControlSystem.Wcf;

namespace ToolControlDatabase.DisplayClasses
{
    /// <summary>
    /// An issue of a tool as the screens show it: the issue record, the employee holding the tool,
    /// and the work location and generic location it is issued to.
    /// </summary>
    public class IssuedToolDisplay
    {
        public WcfIssuedTool IssuedTool { get; }
        public WcfEmployee Employee { get; }
        /// <summary>The work location the tool is issued to (with only its ID when the display has not read it), or null.</summary>
        public WcfLocation Location { get; }
        /// <summary>The generic location the tool is issued to (with only its ID when the display has not read it), or null.</summary>
        public WcfLocationGeneric LocationGeneric { get; }

        //---------------------------------------------------------------------------------------------
        internal IssuedToolDisplay(WcfIssuedTool issuedTool, WcfEmployee employee, WcfLocation location = null, WcfLocationGeneric locationGeneric = null)
        {
            IssuedTool = issuedTool;
            Employee = employee;
            Location = location;
            LocationGeneric = locationGeneric;
        }
    }
}
