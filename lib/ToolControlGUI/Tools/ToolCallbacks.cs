using System.Linq;
using Common;
using ToolControlDatabase.DisplayClasses;

namespace ToolControlGUI.Tools
{
    /// <summary>
    /// Hooks a tool line to the program: when the tool changes (an issue, a return, a status), it
    /// is logged and the buttons of the screens re-check whether they can run. The change itself
    /// is saved by whoever makes it.
    /// </summary>
    public static class ToolCallbacks
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>Hooks the tool (once; hooking it again replaces the hook).</summary>
        public static void AddCallbacks(IDisplayManagerInfo info, ToolDisplay tool)
        {
            if (tool == null)
            {
                return;
            }
            tool.ChangedCallbacks[nameof(ToolCallbacks)] = changed =>
            {
                Log.Write(Log.Type.Verbose, $"Tool {changed.Id} changed (issued: {changed.IsIssued}, statuses: {changed.StatusDescriptionString})"
                    + $" at {info?.EventInfo?.DeviceLocationId}");
                ThreadHelper.RefreshCommandCanExecute();
            };
        }
    }
}
