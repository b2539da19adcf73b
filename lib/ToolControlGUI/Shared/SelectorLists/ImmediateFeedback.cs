namespace ToolControlGUI.Shared.SelectorLists
{
    /// <summary>
    /// What a selector button gives back the moment it is pressed, before its command has run.
    /// </summary>
    public enum ImmediateFeedback
    {
        /// <summary>Nothing: the command's own effect is the feedback.</summary>
        None = 0,
    }
}
