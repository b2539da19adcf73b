using System;
using System.Diagnostics;
using Common.Timers;
using ToolControlSystem.Enums;

namespace ToolControlGUI.Shared
{
    /// <summary>
    /// A progress bar that fills over a fixed time (as long as a scan takes), then closes and calls
    /// the completed callback. A running bar shows a moving (indeterminate) bar instead of the
    /// percentage.
    /// </summary>
    public class ProgressBarOverlayVM : AbstractOverlayVM
    {
        private const int TICK_MSECS = 100;

        private readonly Action mCompletedCallback;
        private readonly int mDurationMsecs;
        private readonly Stopwatch mStopwatch = new Stopwatch();
        private RepeatingTimer mTimer;
        private double mProgress;
        private int mCompleted;

        //---------------------------------------------------------------------------------------------
        /// <param name="title">The text over the bar.</param>
        /// <param name="completedCallback">Called when the time is up.</param>
        /// <param name="info">The display it is shown on.</param>
        /// <param name="durationMsecs">Milliseconds the bar takes to fill.</param>
        /// <param name="running">Whether the bar is shown moving rather than filling.</param>
        public ProgressBarOverlayVM(string title, Action completedCallback, IDisplayManagerInfo info, int durationMsecs, bool running = true)
            : base(info)
        {
            Title = title;
            mCompletedCallback = completedCallback;
            mDurationMsecs = Math.Max(durationMsecs, 0);
            IsRunning = running;
        }

        public string Title { get; }

        public bool IsRunning { get; }

        /// <summary>Percent of the time gone, 0 to 100.</summary>
        public double Progress
        {
            get => mProgress;
            private set
            {
                mProgress = value;
                OnPropertyChanged(nameof(Progress));
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The bar cannot be cancelled.</summary>
        protected override bool CancelCommandCanExecute()
        {
            return false;
        }

        //---------------------------------------------------------------------------------------------
        public override void Activate()
        {
            base.Activate();
            mStopwatch.Start();
            mTimer = new RepeatingTimer(OnTick, TICK_MSECS);
            mTimer.Start();
            OnTick();
        }

        //---------------------------------------------------------------------------------------------
        protected override void OnFinished()
        {
            mTimer?.Dispose();
            base.OnFinished();
        }

        //---------------------------------------------------------------------------------------------
        private void OnTick()
        {
            long elapsed = mStopwatch.ElapsedMilliseconds;
            Progress = mDurationMsecs == 0 ? 100 : Math.Min(100.0, 100.0 * elapsed / mDurationMsecs);
            if (elapsed >= mDurationMsecs && System.Threading.Interlocked.Exchange(ref mCompleted, 1) == 0)
            {
                HardCancel(OverlayFinishTypes.OperationCompleted);
                ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.Overlay, Info, () => mCompletedCallback?.Invoke());
            }
        }
    }
}
