namespace ToolControlGUI.Shared
{
    /// <summary>
    /// A standard overlay whose body is another view model (shown with that view model's view),
    /// optionally as wide as the display.
    /// </summary>
    public interface IStandardOverlay
    {
        /// <summary>The view model shown in the overlay's body.</summary>
        object ContentVM { get; }

        /// <summary>Whether the body takes the display's whole width.</summary>
        bool IsHorizontallyMaximized { get; }
    }
}
