using System;
using System.Threading;
using System.Windows.Input;
using Common;
using ToolControlSystem.Enums;

namespace ToolControlGUI.Shared
{
    /// <summary>
    /// A message with an OK button. The callback is called once when the message closes: by OK
    /// (<see cref="FinishCommand"/>, also run by code when the OK button is hidden), by its closing
    /// time, or by the display clearing its overlays.
    /// </summary>
    public class MessageOverlayVM : AbstractOverlayVM
    {
        private Action mCallback;

        //---------------------------------------------------------------------------------------------
        /// <param name="message">The text shown.</param>
        /// <param name="info">The display the message is shown on.</param>
        /// <param name="callback">Called once when the message closes.</param>
        /// <param name="timeoutSeconds">Seconds after which the message closes itself; 0 never.</param>
        /// <param name="showOkButton">Whether the user can close the message; false leaves closing to code.</param>
        public MessageOverlayVM(string message, IDisplayManagerInfo info, Action callback = null, int timeoutSeconds = 0, bool showOkButton = true)
            : base(info, timeoutSeconds)
        {
            Message = message;
            mCallback = callback;
            ShowOkButton = showOkButton;
            FinishCommand = new AdvancedCommand(info?.ErrorHandlerFactory, ConditionLocations.Overlay, alwaysEnabled: true)
            {
                CanExecuteDelegate = x => !IsFinished,
                ExecuteDelegate = x => HardCancel(OverlayFinishTypes.OperationCompleted)
            };
        }

        public string Message { get; }

        public bool ShowOkButton { get; }

        /// <summary>Closes the message (OK).</summary>
        public ICommand FinishCommand { get; }

        //---------------------------------------------------------------------------------------------
        public override void Activate()
        {
            Log.Write($"Message: {Message}");
            base.Activate();
        }

        //---------------------------------------------------------------------------------------------
        protected override void OnFinished()
        {
            base.OnFinished();
            Interlocked.Exchange(ref mCallback, null)?.Invoke();
        }
    }
}
