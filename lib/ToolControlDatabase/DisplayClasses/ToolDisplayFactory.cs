using ToolControlSystem.Wcf;

namespace ToolControlDatabase.DisplayClasses
{
    /// <summary>Makes the tool lines of the screens from tool data.</summary>
    public static class ToolDisplayFactory
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>A tool line, with the look-ups of the cache.</summary>
        public static ToolDisplay CreateToolDisplay(WcfToolDisplay toolDisplay, ToolDisplayCache cache)
        {
            return new ToolDisplay(toolDisplay, cache);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>A tool handled at a tool return kiosk, waiting in the compartment (null: in none).</summary>
        public static IDropOffToolDisplay CreateDropOffToolDisplay(WcfToolDisplay toolDisplay, ToolDisplayCache cache, int? compartment = null)
        {
            return new DropOffToolDisplay(toolDisplay, cache, compartment);
        }
    }
}
