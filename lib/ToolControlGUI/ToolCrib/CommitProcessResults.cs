using System.Collections.Generic;
using ToolControlDatabase.DisplayClasses;
using ToolControlSystem;

namespace ToolControlGUI.ToolCrib
{
    /// <summary>The outcome of a tool crib transaction commit: its condition and the tools issued and taken back.</summary>
    public class CommitProcessResults
    {
        //---------------------------------------------------------------------------------------------
        public CommitProcessResults(ConditionInfo result, List<ToolDisplay> issued, List<ToolDisplay> notIssued)
        {
            Result = result;
            Issued = issued ?? new List<ToolDisplay>();
            NotIssued = notIssued ?? new List<ToolDisplay>();
        }

        /// <summary>The condition of the commit (Success when saved).</summary>
        public ConditionInfo Result { get; }

        /// <summary>The tools issued by the transaction.</summary>
        public List<ToolDisplay> Issued { get; }

        /// <summary>The tools taken back by the transaction.</summary>
        public List<ToolDisplay> NotIssued { get; }
    }
}
