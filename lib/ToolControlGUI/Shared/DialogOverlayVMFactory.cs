using System;
using ToolControlGUI.Shared.SelectorButtons;
using ToolControlSystem.LocalizedText;

namespace ToolControlGUI.Shared
{
    /// <summary>The stock questions a dialog can ask.</summary>
    public enum DialogOverlayOptions
    {
        /// <summary>"Are you sure?" answered Yes (true) or No (false).</summary>
        YesNo,
        /// <summary>"Are you sure?" answered Confirm (true) or Cancel (false).</summary>
        Confirmation,
    }

    /// <summary>Makes the dialogs of the stock questions.</summary>
    public static class DialogOverlayVMFactory
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>A dialog asking the stock question; launch it to show it.</summary>
        public static DialogOverlayVM Create(DialogOverlayOptions options, IDisplayManagerInfo info, Action<bool> callback)
        {
            switch (options)
            {
                case DialogOverlayOptions.Confirmation:
                    return new DialogOverlayVM(GUIStrings.AreYouSure, info, callback, GUIStrings.Confirm, GUIStrings.Cancel);
                case DialogOverlayOptions.YesNo:
                default:
                    return new DialogOverlayVM(GUIStrings.AreYouSure, info, callback, GUIStrings.Yes, GUIStrings.No);
            }
        }
    }
}
