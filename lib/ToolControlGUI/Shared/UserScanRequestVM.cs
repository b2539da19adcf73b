using System;
using System.Threading;
using System.Windows.Input;
using Common;
using Microsoft.Practices.Composite.Presentation.Events;
using ToolControlGUI.HardwareInterfaces;
using ToolControlSystem.Enums;

namespace ToolControlGUI.Shared
{
    /// <summary>
    /// Asks the user to scan a badge or tag and hands the scanned value to the callback. While it is
    /// shown the login ignores scans (<see cref="UserScanIgnoreEvent"/>) and the scanners are asked
    /// for a scan (<see cref="UserScanRequestEvent"/>). The first scan the filter accepts (every scan
    /// without a filter) is the answer; keypad entry, where allowed, answers with the typed value;
    /// Cancel, the closing time or the display clearing its overlays answer null.
    /// </summary>
    public class UserScanRequestVM : AbstractOverlayVM
    {
        private readonly Func<UserScanData, bool> mScanFilter;
        private Action<string> mCallback;
        private string mEnteredValue;

        //---------------------------------------------------------------------------------------------
        /// <param name="prompt">What to scan.</param>
        /// <param name="callback">Receives the scanned value, or null.</param>
        /// <param name="info">The display it is shown on.</param>
        /// <param name="timeoutMsecs">Milliseconds after which it answers null; 0 never.</param>
        /// <param name="allowKeypadEntry">Whether the value may also be typed.</param>
        /// <param name="scanFilter">Which scans count; null for all.</param>
        public UserScanRequestVM(string prompt, Action<string> callback, IDisplayManagerInfo info, int timeoutMsecs = 0,
            bool allowKeypadEntry = false, Func<UserScanData, bool> scanFilter = null)
            : base(info, (timeoutMsecs + 999) / 1000)
        {
            Prompt = prompt;
            mCallback = callback;
            AllowKeypadEntry = allowKeypadEntry;
            mScanFilter = scanFilter;
            EnterCommand = new AdvancedCommand(info?.ErrorHandlerFactory, ConditionLocations.Overlay, alwaysEnabled: true)
            {
                CanExecuteDelegate = x => AllowKeypadEntry && !IsFinished && !string.IsNullOrWhiteSpace(EnteredValue),
                ExecuteDelegate = x => Answer(EnteredValue, OverlayFinishTypes.OperationCompleted)
            };
        }

        public string Prompt { get; }

        public bool AllowKeypadEntry { get; }

        /// <summary>The typed value (keypad entry).</summary>
        public string EnteredValue
        {
            get => mEnteredValue;
            set
            {
                mEnteredValue = value;
                OnPropertyChanged(nameof(EnteredValue));
                ThreadHelper.RefreshCommandCanExecute();
            }
        }

        /// <summary>Answers with the typed value.</summary>
        public ICommand EnterCommand { get; }

        //---------------------------------------------------------------------------------------------
        public override void Activate()
        {
            Info.EventManager.GetEvent<UserScanReceivedEvent>().Subscribe(OnUserScanReceived, ThreadOption.BackgroundThread, true);
            Info.EventManager.GetEvent<UserScanIgnoreEvent>().Publish(true);
            Info.EventManager.GetEvent<UserScanRequestEvent>().Publish(true);
            base.Activate();
        }

        //---------------------------------------------------------------------------------------------
        protected override void CancelCommandExecute()
        {
            Answer(null, OverlayFinishTypes.Operator);
        }

        //---------------------------------------------------------------------------------------------
        protected override void OnFinished()
        {
            Info.EventManager.GetEvent<UserScanReceivedEvent>().Unsubscribe(OnUserScanReceived);
            Info.EventManager.GetEvent<UserScanRequestEvent>().Publish(false);
            Info.EventManager.GetEvent<UserScanIgnoreEvent>().Publish(false);
            base.OnFinished();
            Interlocked.Exchange(ref mCallback, null)?.Invoke(null);
        }

        //---------------------------------------------------------------------------------------------
        private void OnUserScanReceived(UserScanData scan)
        {
            if (scan == null || IsFinished || (mScanFilter != null && !mScanFilter(scan)))
            {
                return;
            }
            Answer(scan.ScanValue, OverlayFinishTypes.OperationCompleted);
        }

        //---------------------------------------------------------------------------------------------
        private void Answer(string value, OverlayFinishTypes finishType)
        {
            Action<string> callback = Interlocked.Exchange(ref mCallback, null);
            HardCancel(finishType);
            if (callback != null)
            {
                Log.Write($"Scan request answered: {(value == null ? "(none)" : value)}");
                callback(value);
            }
        }
    }
}
