using System;
using System.Windows.Input;
using Common;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace ToolControlGUI.Shared.SelectorButtons
{
    /// <summary>
    /// A question with two answers. The OK button (by default "Yes") calls the callback with true;
    /// the cancel button (by default "No"), the closing time running out, or the display clearing
    /// its overlays call it with false. The callback is called once.
    /// </summary>
    public class DialogOverlayVM : AbstractOverlayVM
    {
        private readonly bool mPlayAlertSound;
        private Action<bool> mCallback;

        //---------------------------------------------------------------------------------------------
        /// <param name="message">The question.</param>
        /// <param name="info">The display the dialog is shown on.</param>
        /// <param name="callback">Receives the answer.</param>
        /// <param name="timeoutSeconds">Seconds after which the dialog answers false; 0 never.</param>
        public DialogOverlayVM(string message, IDisplayManagerInfo info, Action<bool> callback, int timeoutSeconds)
            : this(message, info, callback, null, null, timeoutSeconds)
        {
        }

        //---------------------------------------------------------------------------------------------
        /// <param name="message">The question.</param>
        /// <param name="info">The display the dialog is shown on.</param>
        /// <param name="callback">Receives the answer.</param>
        /// <param name="okButtonLabel">The label of the button that answers true.</param>
        /// <param name="cancelButtonLabel">The label of the button that answers false.</param>
        /// <param name="timeoutSeconds">Seconds after which the dialog answers false; 0 never.</param>
        /// <param name="playAlertSound">Whether the dialog asks for attention with a sound when shown.</param>
        /// <param name="dialogOverlayId">An id naming the dialog in the log.</param>
        public DialogOverlayVM(string message, IDisplayManagerInfo info, Action<bool> callback, string okButtonLabel = null,
            string cancelButtonLabel = null, int timeoutSeconds = 0, bool playAlertSound = true, int dialogOverlayId = 0)
            : base(info, timeoutSeconds)
        {
            Message = message;
            mCallback = callback;
            OkButtonLabel = okButtonLabel ?? GUIStrings.Yes;
            CancelButtonLabel = cancelButtonLabel ?? GUIStrings.No;
            mPlayAlertSound = playAlertSound;
            DialogOverlayId = dialogOverlayId;

            OkCommand = new AdvancedCommand(info?.ErrorHandlerFactory, ConditionLocations.Overlay, alwaysEnabled: true)
            {
                CanExecuteDelegate = x => !IsFinished,
                ExecuteDelegate = x => Answer(true, OverlayFinishTypes.OperationCompleted)
            };
        }

        public string Message { get; }

        public string OkButtonLabel { get; }

        public string CancelButtonLabel { get; }

        public int DialogOverlayId { get; }

        /// <summary>Answers true.</summary>
        public ICommand OkCommand { get; }

        //---------------------------------------------------------------------------------------------
        public override void Activate()
        {
            Log.Write($"Dialog{(DialogOverlayId == 0 ? "" : " " + DialogOverlayId)}: {Message} [{OkButtonLabel} / {CancelButtonLabel}]");
            if (mPlayAlertSound)
            {
                Info?.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.AttentionNeeded2));
            }
            base.Activate();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Answers false.</summary>
        protected override void CancelCommandExecute()
        {
            Answer(false, OverlayFinishTypes.Operator);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>An overlay that finishes unanswered (cleared, logged out) answers false.</summary>
        protected override void OnFinished()
        {
            base.OnFinished();
            InvokeCallback(false);
        }

        //---------------------------------------------------------------------------------------------
        private void Answer(bool answer, OverlayFinishTypes finishType)
        {
            Log.Write($"Dialog answer: {(answer ? OkButtonLabel : CancelButtonLabel)}");
            Action<bool> callback = TakeCallback();
            HardCancel(finishType);
            callback?.Invoke(answer);
        }

        //---------------------------------------------------------------------------------------------
        private void InvokeCallback(bool answer)
        {
            TakeCallback()?.Invoke(answer);
        }

        //---------------------------------------------------------------------------------------------
        private Action<bool> TakeCallback()
        {
            return System.Threading.Interlocked.Exchange(ref mCallback, null);
        }
    }
}
