namespace ToolControlGUI.Tools.ParentChild
{
    /// <summary>How a child belongs in its kit.</summary>
    public enum ChildConditions
    {
        /// <summary>The kit is not complete without the child.</summary>
        Must = 0,

        /// <summary>The child belongs in the kit, but the kit may go without it.</summary>
        Should = 1
    }
}
