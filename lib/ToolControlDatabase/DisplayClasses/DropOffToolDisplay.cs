using System;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.DisplayClasses
{
    /// <summary>
    /// A tool handled at a tool return kiosk: the tool line, with the compartment it waits in (if
    /// any) and its tool-in-process record.
    /// </summary>
    public class DropOffToolDisplay : ToolDisplay, IDropOffToolDisplay
    {
        //---------------------------------------------------------------------------------------------
        /// <param name="toolDisplay">The tool's data.</param>
        /// <param name="cache">The look-ups of the tool lines.</param>
        /// <param name="compartment">The compartment the tool waits in; null when it is in none.</param>
        public DropOffToolDisplay(WcfToolDisplay toolDisplay, ToolDisplayCache cache, int? compartment)
            : base(toolDisplay, cache)
        {
            Compartment = compartment;
        }

        /// <summary>The compartment the tool waits in; null when it is in none.</summary>
        public int? Compartment { get; }

        public int ItemId => Id;

        public bool IsPersonalTool => false;

        public int? InProcessId { get; set; }

        /// <summary>Where the tool belongs: its home location's name (its ID when the location was not read).</summary>
        public string HomeLocationPath => HomeLocation?.Name ?? ToolInfo.HomeLocationID.ToString();

        /// <summary>The compartment (when the tool waits in one), then the tool's own first column.</summary>
        public override string PrimaryGridData => Compartment.HasValue
            ? $"{GUIStrings.Door} {Compartment.Value}{Environment.NewLine}{base.PrimaryGridData}"
            : base.PrimaryGridData;
    }
}
