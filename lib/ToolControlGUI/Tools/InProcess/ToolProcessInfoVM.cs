using ToolControlGUI.Shared;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlGUI.Tools.InProcess
{
    /// <summary>The body of an overlay that shows the history of a tool in process (a drop-off, pick-up or delivery), as the service gave it.</summary>
    public class ToolProcessInfoVM : IStandardOverlayContent
    {
        private readonly IDisplayManagerInfo mInfo;

        //---------------------------------------------------------------------------------------------
        public ToolProcessInfoVM(IDisplayManagerInfo info, WcfToolProcessHistory history)
        {
            mInfo = info;
            History = history;
        }

        /// <summary>The history shown.</summary>
        public WcfToolProcessHistory History { get; }

        public bool CanFinish => true;

        public bool CanCancel => true;

        //---------------------------------------------------------------------------------------------
        /// <summary>Shows the history in a standard overlay and returns the overlay.</summary>
        public StandardOverlayVM LaunchInOverlay()
        {
            var overlay = new StandardOverlayVM(mInfo, $"{GUIStrings.InProcess}: {GUIStrings.Summary}", this);
            overlay.Launch();
            return overlay;
        }

        //---------------------------------------------------------------------------------------------
        public bool FinishRequest()
        {
            return true;
        }

        //---------------------------------------------------------------------------------------------
        public bool CancelRequest()
        {
            return true;
        }
    }
}
