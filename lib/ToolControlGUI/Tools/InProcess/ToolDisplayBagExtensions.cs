using System.Collections.Generic;
using System.Linq;

namespace ToolControlGUI.Tools.InProcess
{
    /// <summary>What a set of tracking bags tells.</summary>
    public static class ToolDisplayBagExtensions
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>The compartments the bags' tools wait in, each once, in ascending order.</summary>
        public static List<int> GetDistinctListOfCompartments(this IEnumerable<ToolDisplayBag> bags)
        {
            return (bags ?? Enumerable.Empty<ToolDisplayBag>())
                .SelectMany(bag => bag.ToolsInProcess)
                .Where(tip => tip.Compartment.HasValue)
                .Select(tip => tip.Compartment.Value)
                .Distinct()
                .OrderBy(c => c)
                .ToList();
        }
    }
}
