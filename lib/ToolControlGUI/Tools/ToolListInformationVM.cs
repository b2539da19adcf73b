using System;
using System.Collections.Generic;
using System.Linq;
using ToolControlGUI.Shared;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlGUI.Tools
{
    /// <summary>
    /// Shows a list of tools with a message (e.g. the tools an employee still holds). Without a
    /// continue action there is no Continue button: the overlay only closes. The continue action
    /// runs when the user continues; the cancel action whenever the overlay closes otherwise
    /// (Cancel, time out, cleared).
    /// </summary>
    public class ToolListInformationVM : AbstractStandardDeviceOverlayVM
    {
        private Action mCancelAction;
        private Action mContinueAction;

        //---------------------------------------------------------------------------------------------
        /// <param name="info">The display the overlay is shown on.</param>
        /// <param name="userInstructions">The message.</param>
        /// <param name="tools">The tools listed.</param>
        /// <param name="cancelAction">Runs when the overlay closes without continuing.</param>
        /// <param name="closingSeconds">Seconds after which the overlay closes itself; 0 never.</param>
        /// <param name="continueAction">Runs when the user continues; null offers no Continue button.</param>
        public ToolListInformationVM(IDisplayManagerInfo info, string userInstructions, List<WcfToolDisplay> tools, Action cancelAction,
            int closingSeconds = 0, Action continueAction = null)
            : base(userInstructions, info, closingSeconds: closingSeconds)
        {
            mCancelAction = cancelAction;
            mContinueAction = continueAction;
            ToolLines = (tools ?? new List<WcfToolDisplay>())
                .Select(t => string.IsNullOrWhiteSpace(t.Tool?.SerialNumber)
                    ? $"{t.MasterTool?.PartNumber}/{t.MasterTool?.Description}"
                    : $"{t.MasterTool?.PartNumber}/{t.MasterTool?.Description} ({t.Tool.SerialNumber})")
                .OrderBy(line => line)
                .ToList();
        }

        /// <summary>One line for each tool: part number, description and serial number.</summary>
        public IReadOnlyList<string> ToolLines { get; }

        /// <summary>Whether the Continue button is offered.</summary>
        public bool CanContinue => mContinueAction != null;

        //---------------------------------------------------------------------------------------------
        protected override bool FinishCommandCanExecute()
        {
            return mContinueAction != null;
        }

        //---------------------------------------------------------------------------------------------
        protected override void OnFinished()
        {
            base.OnFinished();
            Action continueAction = mContinueAction;
            Action cancelAction = mCancelAction;
            mContinueAction = null;
            mCancelAction = null;
            if (FinishType == OverlayFinishTypes.OperationCompleted && continueAction != null)
            {
                continueAction();
            }
            else
            {
                cancelAction?.Invoke();
            }
        }
    }
}
