using ToolControlDatabase.DisplayClasses;
using ToolControlSystem.Wcf;

namespace ToolControlGUI.Tools
{
    /// <summary>
    /// A tool list whose changes are saved later, all at once (e.g. at the end of a portal
    /// session): its tools keep their changes when the database reports them changed, and editing
    /// a tool changes it only in the list.
    /// </summary>
    public abstract class DelayedCommitToolDisplayListVM : AbstractToolDisplayListVM
    {
        //---------------------------------------------------------------------------------------------
        /// <param name="info">The display the list is shown on.</param>
        /// <param name="employee">The employee of the session.</param>
        /// <param name="deviceLocationId">The location whose tools are listed.</param>
        protected DelayedCommitToolDisplayListVM(IDisplayManagerInfo info, WcfEmployee employee, int deviceLocationId)
            : base(info, employee, deviceLocationId)
        {
        }

        protected override bool KeepsPendingChanges => true;

        //---------------------------------------------------------------------------------------------
        /// <summary>Edits the tool's statuses in the list only (saved with the session).</summary>
        protected override void EditInstanceCommandExecute(object selectedItem)
        {
            if (selectedItem is ToolDisplay tool)
            {
                ThreadHelper.MoveCurrentToOnUIThread(ToolsView, tool);
                tool.LaunchQuickStatusSessionEditor(mInfo);
            }
        }
    }
}
