using Common;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.DisplayClasses
{
    /// <summary>A tool line of an audit: the tool as it is now, in the audit it is checked for.</summary>
    public class AuditToolDisplay : NotifyPropertyChangedBase, IToolDisplay
    {
        //---------------------------------------------------------------------------------------------
        public AuditToolDisplay(ToolDisplay tool, WcfAuditType auditType)
        {
            Tool = tool;
            AuditType = auditType;
        }

        /// <summary>The tool, as last read.</summary>
        public ToolDisplay Tool { get; private set; }

        /// <summary>The audit the tool is checked for.</summary>
        public WcfAuditType AuditType { get; }

        public int Id => Tool.Id;

        public string PrimaryGridData => Tool.PrimaryGridData;

        public string ToolDescriptionString => Tool.ToolDescriptionString;

        public string IssuedToolDescriptionString => Tool.IssuedToolDescriptionString;

        //---------------------------------------------------------------------------------------------
        /// <summary>Shows the tool as read again from the database (a tool no longer found is kept as it was).</summary>
        public void ReloadToolDisplay(ToolDisplay latestTool)
        {
            if (latestTool == null || latestTool.Id != Id)
            {
                return;
            }
            Tool = latestTool;
            OnPropertyChanged(string.Empty);
        }
    }
}
