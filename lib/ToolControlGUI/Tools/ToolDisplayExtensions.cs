using ToolControlDatabase.DisplayClasses;
using ToolControlGUI.Tools.ToolStatus;

namespace ToolControlGUI.Tools
{
    /// <summary>Screens opened on a tool line.</summary>
    public static class ToolDisplayExtensions
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>Opens the quick status editor of the tool; its changes are saved when the user finishes.</summary>
        public static void LaunchQuickStatusEditor(this ToolDisplay tool, IDisplayManagerInfo info)
        {
            QuickStatusEditorVM.Launch(info, tool, true);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Opens the quick status editor of the tool for a session; its changes stay on the tool line until the session saves them.</summary>
        public static void LaunchQuickStatusSessionEditor(this ToolDisplay tool, IDisplayManagerInfo info)
        {
            QuickStatusEditorVM.Launch(info, tool, false);
        }
    }
}
