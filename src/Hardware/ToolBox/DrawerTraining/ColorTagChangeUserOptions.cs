namespace ToolControlDevice.Hardware.Toolbox.DrawerTraining
{
    /// <summary>
    /// Records how a user answered a proposed color tag change during training; NotSelected is the
    /// default, so an unset value reads as no answer given.
    /// </summary>
    public enum ColorTagChangeUserOptions
    {
        /// <summary>
        /// No selection made
        /// </summary>
        NotSelected,
        /// <summary>
        /// Accept a change from a wrong value to existing tool
        /// </summary>
        AcceptChangeToExistingTool,
        /// <summary>
        /// Accept a change from a wrong value to new tool
        /// </summary>
        AcceptChangeNewTool,
        /// <summary>
        /// Reject a change but note the wrong value was wrong
        /// </summary>
        RejectChangeIncorrectValue,
        /// <summary>
        /// Reject a change and note the tool was missing
        /// </summary>
        RejectChangeToolMissing
    }
}
