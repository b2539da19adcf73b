using System.Collections.Generic;
using System.Linq;
using ToolControlDatabase.DisplayClasses;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlGUI.Tools.InProcess
{
    /// <summary>A tracking bag waiting at a tool return kiosk: its tag and the tools in process in it (with their compartments).</summary>
    public class ToolDisplayBag : IToolDisplay
    {
        //---------------------------------------------------------------------------------------------
        public ToolDisplayBag(WcfTrackingBag bag)
        {
            Bag = bag;
            ToolsInProcess = bag?.ToolsInProcess?.ToList() ?? new List<WcfToolInProcess>();
        }

        /// <summary>The bag as the service gave it.</summary>
        public WcfTrackingBag Bag { get; }

        /// <summary>The bag's tag.</summary>
        public string BagTag => Bag?.BagTag;

        /// <summary>The tools in process in the bag.</summary>
        public List<WcfToolInProcess> ToolsInProcess { get; }

        public int NumberOfToolsInBag => ToolsInProcess.Count;

        /// <summary>The compartments the bag's tools wait in ("Door 3, 4").</summary>
        public string PrimaryGridData
        {
            get
            {
                List<int> doors = ToolsInProcess.Where(t => t.Compartment.HasValue).Select(t => t.Compartment.Value).Distinct().OrderBy(d => d).ToList();
                return doors.Count == 0 ? string.Empty : $"{GUIStrings.Door} {string.Join(", ", doors)}";
            }
        }

        /// <summary>"Tag: tag (n tools)".</summary>
        public string ToolDescriptionString => $"{GUIStrings.Tag}: {BagTag} ({NumberOfToolsInBag} {GUIStrings.Tools})";

        /// <summary>Whom the bag goes to, when it is delivered to someone; empty otherwise.</summary>
        public string IssuedToolDescriptionString => string.Join(", ", ToolsInProcess.Select(t => t.DestEmpDisplayName).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct());

        //---------------------------------------------------------------------------------------------
        public override string ToString()
        {
            return ToolDescriptionString;
        }
    }
}
