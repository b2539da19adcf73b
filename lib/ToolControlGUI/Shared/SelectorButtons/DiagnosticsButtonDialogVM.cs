using System;
using System.Threading;
using System.Windows.Input;
using Common;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace ToolControlGUI.Shared.SelectorButtons
{
    /// <summary>
    /// Tells the user about a condition that has a diagnostics or configuration process, and asks
    /// what to do: the yes button (start the process) answers true, the no button (go on without
    /// it) false, and the cancel button — when shown —, the closing of the dialog by the display or
    /// a cancel answer null. The callback is called once.
    /// </summary>
    public class DiagnosticsButtonDialogVM : AbstractOverlayVM
    {
        private Action<bool?> mCallback;

        //---------------------------------------------------------------------------------------------
        /// <param name="info">The display the dialog is shown on.</param>
        /// <param name="condition">The condition the dialog is about (shown under the message).</param>
        /// <param name="message">What the user is told and asked.</param>
        /// <param name="yesButtonText">The text of the button that starts the process (true).</param>
        /// <param name="noButtonText">The text of the button that goes on without it (false).</param>
        /// <param name="cancelButtonText">The text of the cancel button (null).</param>
        /// <param name="showCancelButton">Whether the cancel button is shown.</param>
        /// <param name="callback">Receives the answer.</param>
        public DiagnosticsButtonDialogVM(IDisplayManagerInfo info, ConditionInfo condition, string message, string yesButtonText,
            string noButtonText, string cancelButtonText, bool showCancelButton, Action<bool?> callback)
            : base(info)
        {
            Condition = condition;
            Message = message;
            YesButtonText = yesButtonText;
            NoButtonText = noButtonText;
            CancelButtonText = cancelButtonText;
            ShowCancelButton = showCancelButton;
            mCallback = callback;
            YesCommand = new AdvancedCommand(info?.ErrorHandlerFactory, ConditionLocations.Overlay, alwaysEnabled: true)
            {
                CanExecuteDelegate = x => !IsFinished,
                ExecuteDelegate = x => Answer(true)
            };
            NoCommand = new AdvancedCommand(info?.ErrorHandlerFactory, ConditionLocations.Overlay, alwaysEnabled: true)
            {
                CanExecuteDelegate = x => !IsFinished,
                ExecuteDelegate = x => Answer(false)
            };
        }

        public ConditionInfo Condition { get; }

        /// <summary>The condition as the user reads it; empty when there is none.</summary>
        public string ConditionText => Condition?.DisplayString() ?? string.Empty;

        public string Message { get; }

        public string YesButtonText { get; }

        public string NoButtonText { get; }

        public string CancelButtonText { get; }

        public bool ShowCancelButton { get; }

        /// <summary>Answers true.</summary>
        public ICommand YesCommand { get; }

        /// <summary>Answers false.</summary>
        public ICommand NoCommand { get; }

        //---------------------------------------------------------------------------------------------
        public override void Activate()
        {
            Log.Write($"Diagnostics dialog: {Message} ({Condition?.LogInfo()}) [{YesButtonText} / {NoButtonText}{(ShowCancelButton ? " / " + CancelButtonText : "")}]");
            Info?.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.AttentionNeeded2));
            base.Activate();
        }

        //---------------------------------------------------------------------------------------------
        protected override bool CancelCommandCanExecute()
        {
            return ShowCancelButton;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Answers null.</summary>
        protected override void CancelCommandExecute()
        {
            Answer(null);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>A dialog that closes unanswered answers null.</summary>
        protected override void OnFinished()
        {
            base.OnFinished();
            Interlocked.Exchange(ref mCallback, null)?.Invoke(null);
        }

        //---------------------------------------------------------------------------------------------
        private void Answer(bool? answer)
        {
            Log.Write($"Diagnostics dialog answer: {(answer == true ? YesButtonText : answer == false ? NoButtonText : CancelButtonText)}");
            Action<bool?> callback = Interlocked.Exchange(ref mCallback, null);
            HardCancel(answer.HasValue ? OverlayFinishTypes.OperationCompleted : OverlayFinishTypes.Operator);
            callback?.Invoke(answer);
        }
    }
}
