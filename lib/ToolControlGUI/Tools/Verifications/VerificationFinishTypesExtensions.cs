using ToolControlSystem.Enums;

namespace ToolControlGUI.Tools.Verifications
{
    /// <summary>The answer of a verification overlay, read from how it finished.</summary>
    public static class VerificationFinishTypesExtensions
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>True when verified (completed), false when declined (skipped), null when the overlay was cancelled.</summary>
        public static bool? ToTriStateResponse(this OverlayFinishTypes finishType)
        {
            switch (finishType)
            {
                case OverlayFinishTypes.OperationCompleted:
                    return true;
                case OverlayFinishTypes.OperationSkipped:
                    return false;
                default:
                    return null;
            }
        }
    }
}
