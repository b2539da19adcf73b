using System;
using System.Collections.Generic;
using System.Linq;
using ToolControlDatabase.DisplayClasses;
using ToolControlGUI.Shared;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace ToolControlGUI.Tools.ToolStatus
{
    /// <summary>
    /// Asks the user returning tools whether to clear the statuses the tools show (those a user
    /// can give by hand). Finish clears the statuses chosen on the tools (saved with their return);
    /// the callback hears how the overlay finished, once.
    /// </summary>
    public class ClearStatusAtReturnPromptVM : AbstractStandardDeviceOverlayVM
    {
        private Action<OverlayFinishTypes> mCallback;

        //---------------------------------------------------------------------------------------------
        public ClearStatusAtReturnPromptVM(IDisplayManagerInfo info, List<ClearStatusPromptDisplay> promptList, Action<OverlayFinishTypes> callback)
            : base($"{GUIStrings.Returned}: {GUIStrings.Clear} {GUIStrings.Status}?", info)
        {
            PromptList = promptList ?? new List<ClearStatusPromptDisplay>();
            mCallback = callback;
        }

        /// <summary>The statuses asked about.</summary>
        public List<ClearStatusPromptDisplay> PromptList { get; }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// One prompt for each status a user can give by hand that the returned tools show; the
        /// user may clear it when their permissions (indexed by <see cref="Permissions"/>) hold
        /// Administrator or Maintenance.
        /// </summary>
        public static List<ClearStatusPromptDisplay> BuildStatusClearPromptListFromReturnedTools(List<ToolDisplay> returnedTools, IReadOnlyList<bool> permissions)
        {
            bool mayClear = ToolStatusRules.MayClear(permissions);
            return (returnedTools ?? new List<ToolDisplay>())
                .SelectMany(tool => tool.ToolStatusesCollection
                    .Where(s => s.IsActive && ToolStatusRules.IsGivenByHand(s.ToolStatus.StatusID))
                    .Select(s => new ClearStatusPromptDisplay(tool, s, mayClear)))
                .ToList();
        }

        //---------------------------------------------------------------------------------------------
        protected override bool FinishCommandCanExecute()
        {
            return true;
        }

        //---------------------------------------------------------------------------------------------
        protected override void FinishCommandExecute()
        {
            PromptList.ForEach(p => p.Apply());
            base.FinishCommandExecute();
        }

        //---------------------------------------------------------------------------------------------
        protected override void OnFinished()
        {
            base.OnFinished();
            Action<OverlayFinishTypes> callback = mCallback;
            mCallback = null;
            callback?.Invoke(FinishType ?? OverlayFinishTypes.Other);
        }
    }
}
