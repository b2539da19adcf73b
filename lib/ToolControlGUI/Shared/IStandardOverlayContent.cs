namespace ToolControlGUI.Shared
{
    /// <summary>
    /// The body of a <see cref="StandardOverlayVM"/>: it says whether the overlay's Finish and
    /// Cancel buttons are enabled and is asked, on a worker thread, whether the overlay may finish
    /// or cancel (it may wait there, e.g. for the user's answer to a dialog).
    /// </summary>
    public interface IStandardOverlayContent
    {
        bool CanFinish { get; }

        bool CanCancel { get; }

        /// <summary>The user pressed Finish; true lets the overlay finish.</summary>
        bool FinishRequest();

        /// <summary>The user pressed Cancel; true lets the overlay close.</summary>
        bool CancelRequest();
    }
}
