namespace ToolControlSystem.Enums
{
    /// <summary>Reads an overlay's finish type.</summary>
    public static class OverlayFinishTypesExtensions
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// True when the overlay did not run its operation to the end: every finish type except
        /// OperationCompleted and OperationSkipped (which the user chose).
        /// </summary>
        public static bool IsCancelled(this OverlayFinishTypes finishType)
        {
            return finishType != OverlayFinishTypes.OperationCompleted && finishType != OverlayFinishTypes.OperationSkipped;
        }
    }
}
