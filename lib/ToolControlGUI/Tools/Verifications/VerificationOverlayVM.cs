using System;
using System.Windows.Input;
using ToolControlDatabase.DisplayClasses;
using ToolControlGUI.Shared;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace ToolControlGUI.Tools.Verifications
{
    /// <summary>
    /// Asks the user to verify a tool (being issued or returned): Verify finishes the overlay as
    /// completed, Decline as skipped, Cancel (or anything else) as cancelled; the callback hears
    /// how, once (see <see cref="VerificationFinishTypesExtensions.ToTriStateResponse"/>). The tool
    /// can be opened for editing from it.
    /// </summary>
    public class VerificationOverlayVM : AbstractStandardDeviceOverlayVM
    {
        private Action<OverlayFinishTypes> mFinishCallback;

        //---------------------------------------------------------------------------------------------
        /// <param name="info">The display the overlay is shown on.</param>
        /// <param name="tool">The tool verified.</param>
        /// <param name="verificationId">The verification asked for.</param>
        /// <param name="hasSpecifiedTouchPoint">Whether the user must verify at a set touch point (shown as a reminder).</param>
        /// <param name="verifyReturn">Whether the tool is being returned (otherwise issued).</param>
        /// <param name="finishCallback">Hears how the overlay finished, once.</param>
        /// <param name="editToolAction">Opens the tool for editing; null hides the button.</param>
        /// <param name="overlayMsg">The text at the top; null for the standard question.</param>
        public VerificationOverlayVM(IDisplayManagerInfo info, ToolDisplay tool, int verificationId, bool hasSpecifiedTouchPoint, bool verifyReturn,
            Action<OverlayFinishTypes> finishCallback, Action editToolAction, string overlayMsg)
            : base(overlayMsg ?? $"{GUIStrings.Verifying}: {tool.ToolDescriptionString}", info)
        {
            Tool = tool;
            VerificationId = verificationId;
            HasSpecifiedTouchPoint = hasSpecifiedTouchPoint;
            IsReturn = verifyReturn;
            mFinishCallback = finishCallback;
            DeclineCommand = new AdvancedCommand(info?.ErrorHandlerFactory, ConditionLocations.Overlay, alwaysEnabled: true)
            {
                CanExecuteDelegate = x => !IsFinished,
                ExecuteDelegate = x => HardCancel(OverlayFinishTypes.OperationSkipped)
            };
            EditToolCommand = new AdvancedCommand(info?.ErrorHandlerFactory, ConditionLocations.EditInstanceStatusCommand, alwaysEnabled: true)
            {
                CanExecuteDelegate = x => editToolAction != null && !IsFinished,
                ExecuteDelegate = x => editToolAction?.Invoke()
            };
        }

        public ToolDisplay Tool { get; }

        public int VerificationId { get; }

        public bool HasSpecifiedTouchPoint { get; }

        /// <summary>Whether the tool is being returned (otherwise issued).</summary>
        public bool IsReturn { get; }

        /// <summary>"Returned" or "Issued", for the heading.</summary>
        public string Direction => IsReturn ? GUIStrings.Returned : GUIStrings.Issued;

        /// <summary>Declines the verification.</summary>
        public ICommand DeclineCommand { get; }

        /// <summary>Opens the tool for editing.</summary>
        public ICommand EditToolCommand { get; }

        //---------------------------------------------------------------------------------------------
        /// <summary>Verify (the Finish button) is always enabled.</summary>
        protected override bool FinishCommandCanExecute()
        {
            return true;
        }

        //---------------------------------------------------------------------------------------------
        protected override void OnFinished()
        {
            base.OnFinished();
            Action<OverlayFinishTypes> callback = mFinishCallback;
            mFinishCallback = null;
            callback?.Invoke(FinishType ?? OverlayFinishTypes.Other);
        }
    }
}
