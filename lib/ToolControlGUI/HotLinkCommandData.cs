using ToolControlGUI.Tools;

namespace ToolControlGUI
{
    /// <summary>The data of a hot link command: an edit of tools to make, and a screen to go to; either may be null.</summary>
    public class HotLinkCommandData
    {
        /// <summary>The edit of tools to make, or null.</summary>
        public MassToolEditInfo EditOperation { get; set; }

        /// <summary>The screen to go to, or null.</summary>
        public HotLinkNavigationInfo NavigationOperation { get; set; }
    }
}
