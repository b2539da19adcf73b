namespace ToolControlGUI.Shared
{
    /// <summary>A title and a text shown for a few seconds, without buttons.</summary>
    public class TimedTextOverlayVM : AbstractOverlayVM
    {
        //---------------------------------------------------------------------------------------------
        /// <param name="title">The heading.</param>
        /// <param name="text">The text.</param>
        /// <param name="info">The display it is shown on.</param>
        /// <param name="seconds">Seconds it stays up.</param>
        public TimedTextOverlayVM(string title, string text, IDisplayManagerInfo info, int seconds = 5)
            : base(info, seconds)
        {
            Title = title;
            Text = text;
        }

        public string Title { get; }

        public string Text { get; }
    }
}
