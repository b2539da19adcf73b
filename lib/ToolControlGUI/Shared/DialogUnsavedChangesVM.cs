using System;
using System.Threading;
using System.Windows.Input;
using Common;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace ToolControlGUI.Shared
{
    /// <summary>
    /// Asks what to do with unsaved changes: Save (the callback gets true), Discard (false), or go
    /// back without choosing (Cancel, the display clearing its overlays: null).
    /// </summary>
    public class DialogUnsavedChangesVM : AbstractOverlayVM
    {
        private Action<bool?> mCallback;

        //---------------------------------------------------------------------------------------------
        public DialogUnsavedChangesVM(IDisplayManagerInfo info, Action<bool?> callback)
            : base(info)
        {
            mCallback = callback;
            SaveCommand = new AdvancedCommand(info?.ErrorHandlerFactory, ConditionLocations.Overlay, alwaysEnabled: true)
            {
                CanExecuteDelegate = x => !IsFinished,
                ExecuteDelegate = x => Answer(true)
            };
            DiscardCommand = new AdvancedCommand(info?.ErrorHandlerFactory, ConditionLocations.Overlay, alwaysEnabled: true)
            {
                CanExecuteDelegate = x => !IsFinished,
                ExecuteDelegate = x => Answer(false)
            };
        }

        public string Message => GUIStrings.UnsavedChangesWarning;

        public ICommand SaveCommand { get; }

        public ICommand DiscardCommand { get; }

        //---------------------------------------------------------------------------------------------
        protected override void CancelCommandExecute()
        {
            Answer(null);
        }

        //---------------------------------------------------------------------------------------------
        protected override void OnFinished()
        {
            base.OnFinished();
            Interlocked.Exchange(ref mCallback, null)?.Invoke(null);
        }

        //---------------------------------------------------------------------------------------------
        private void Answer(bool? toSave)
        {
            Log.Write($"Unsaved changes answer: {(toSave == null ? "back" : toSave.Value ? "save" : "discard")}");
            Action<bool?> callback = Interlocked.Exchange(ref mCallback, null);
            HardCancel(toSave == null ? OverlayFinishTypes.Operator : OverlayFinishTypes.OperationCompleted);
            callback?.Invoke(toSave);
        }
    }
}
