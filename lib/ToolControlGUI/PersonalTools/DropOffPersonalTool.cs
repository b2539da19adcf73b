using System;
using ToolControlDatabase.DisplayClasses;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlGUI.PersonalTools
{
    /// <summary>An employee's personal tool handled at a tool return kiosk (dropped off, delivered, received).</summary>
    public class DropOffPersonalTool : IDropOffToolDisplay
    {
        //---------------------------------------------------------------------------------------------
        /// <param name="personalTool">The personal tool.</param>
        /// <param name="toolDisplayCache">The look-ups of the tool lines (for the heading of the list it is shown in).</param>
        /// <param name="compartment">The compartment it waits in; null when it is in none.</param>
        public DropOffPersonalTool(WcfPersonalTool personalTool, ToolDisplayCache toolDisplayCache, int? compartment = null)
        {
            PersonalTool = personalTool;
            Compartment = compartment;
            PrimaryHeader = toolDisplayCache?.PrimaryHeaderGetter() ?? GUIStrings.Tool;
        }

        /// <summary>The personal tool.</summary>
        public WcfPersonalTool PersonalTool { get; }

        /// <summary>The compartment it waits in; null when it is in none.</summary>
        public int? Compartment { get; }

        /// <summary>The heading of the list's first column.</summary>
        public string PrimaryHeader { get; }

        public int ItemId => PersonalTool.Id;

        public bool IsPersonalTool => true;

        public int? InProcessId { get; set; }

        /// <summary>The compartment (when it waits in one), then "Personal tool".</summary>
        public string PrimaryGridData => Compartment.HasValue
            ? $"{GUIStrings.Door} {Compartment.Value}{Environment.NewLine}{GUIStrings.PersonalTool}"
            : GUIStrings.PersonalTool;

        /// <summary>"Part number/description".</summary>
        public string ToolDescriptionString => $"{PersonalTool.PartNumber}/{PersonalTool.Description}";

        /// <summary>Personal tools are never issued.</summary>
        public string IssuedToolDescriptionString => string.Empty;

        //---------------------------------------------------------------------------------------------
        /// <summary>A personal tool carries no statuses, so there is nothing to undo.</summary>
        public void UndoStatusChanges()
        {
            Common.Log.Write(Common.Log.Type.Verbose, $"Personal tool {ItemId}: no status changes to undo");
        }
    }
}
