using System.Collections.Generic;
using ToolControlSystem.Enums;

namespace ToolControlGUI.Tools
{
    /// <summary>An edit of many tools at once: a status given to them and/or a status cleared from them.</summary>
    public class MassToolEditInfo
    {
        /// <summary>The tools edited.</summary>
        public List<int> ToolIds { get; set; } = new List<int>();

        /// <summary>The status given to each tool, or null.</summary>
        public ToolStatuses? StatusToActivate { get; set; }

        /// <summary>The status cleared from each tool, or null.</summary>
        public ToolStatuses? StatusToClear { get; set; }

        //---------------------------------------------------------------------------------------------
        public string LogInfo()
        {
            return $"Mass edit of {ToolIds?.Count ?? 0} tools: activate {StatusToActivate?.ToString() ?? "-"}, clear {StatusToClear?.ToString() ?? "-"}";
        }
    }
}
