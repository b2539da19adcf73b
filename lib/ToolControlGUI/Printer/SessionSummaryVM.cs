using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Common;
using Common.Timers;
using ToolControlGUI.Shared;
using ToolControlSystem.Enums;

namespace ToolControlGUI.Printer
{
    /// <summary>
    /// The summary shown at the end of a session: a title and one line per item handled. It
    /// closes on OK or by itself after its timeout; when a print action is given, Print prints
    /// the session's receipt (once). The finished callback runs when it closes.
    /// </summary>
    public class SessionSummaryVM : AbstractOverlayVM
    {
        private readonly Action mPrintAction;
        private readonly Action mFinishedCallback;
        private readonly int mTimeoutSeconds;
        private OneShotTimer mTimeoutTimer;
        private bool mPrinted;

        //---------------------------------------------------------------------------------------------
        /// <param name="info">The display it is shown on.</param>
        /// <param name="title">What happened in the session.</param>
        /// <param name="lines">One line per item.</param>
        /// <param name="printAction">Prints the session's receipt; null when there is no printer.</param>
        /// <param name="timeoutSeconds">Seconds before it closes by itself; 0 for never.</param>
        /// <param name="finishedCallback">Runs when it closes.</param>
        public SessionSummaryVM(IDisplayManagerInfo info, string title, IEnumerable<string> lines, Action printAction, int timeoutSeconds,
                                Action finishedCallback = null)
            : base(info)
        {
            Title = title;
            Lines = new ReadOnlyCollection<string>(new List<string>(lines));
            mPrintAction = printAction;
            mTimeoutSeconds = timeoutSeconds;
            mFinishedCallback = finishedCallback;
            FinishCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.Overlay)
            {
                CanExecuteDelegate = x => !IsFinished,
                ExecuteDelegate = x => HardCancel(OverlayFinishTypes.OperationCompleted)
            };
            PrintCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.Overlay)
            {
                CanExecuteDelegate = x => CanPrint,
                ExecuteDelegate = x => Print()
            };
        }

        //---------------------------------------------------------------------------------------------
        public string Title { get; }

        public ReadOnlyCollection<string> Lines { get; }

        public ICommand FinishCommand { get; }

        public ICommand PrintCommand { get; }

        /// <summary>Whether the receipt can still be printed.</summary>
        public bool CanPrint => mPrintAction != null && !mPrinted;

        //---------------------------------------------------------------------------------------------
        public override void Activate()
        {
            base.Activate();
            if (mTimeoutSeconds > 0)
            {
                mTimeoutTimer = new OneShotTimer(() => HardCancel(OverlayFinishTypes.OperationCompleted), mTimeoutSeconds * 1000);
                mTimeoutTimer.Start();
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Prints the receipt (once); the timeout starts again so the user can read on.</summary>
        public void Print()
        {
            if (!CanPrint)
            {
                return;
            }
            mPrinted = true;
            OnPropertyChanged(nameof(CanPrint));
            if (mTimeoutSeconds > 0)
            {
                mTimeoutTimer?.Start(mTimeoutSeconds * 1000);
            }
            ThreadHelper.BackgroundTaskWithDisplayHandler(ConditionLocations.Overlay, Info, mPrintAction);
        }

        //---------------------------------------------------------------------------------------------
        protected override void OnFinished()
        {
            mTimeoutTimer?.Dispose();
            mTimeoutTimer = null;
            base.OnFinished();
            try
            {
                mFinishedCallback?.Invoke();
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }
    }
}
