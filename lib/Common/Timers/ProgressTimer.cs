using System;

namespace Common.Timers
{
    /// <summary>
    /// Counts down whole seconds: each second the tick callback gets the seconds left, and when none
    /// are left the expired callback runs once.
    /// </summary>
    public class ProgressTimer : IDisposable
    {
        private readonly Action mExpiredCallback;
        private readonly Action<int> mTickCallback;
        private readonly int mSeconds;
        private readonly PeriodicTimer mTimer;
        private int mSecondsLeft;

        //---------------------------------------------------------------------------------------------
        public ProgressTimer(Action expiredCallback, int seconds, Action<int> tickCallback)
        {
            mExpiredCallback = expiredCallback;
            mTickCallback = tickCallback;
            mSeconds = seconds;
            mTimer = new PeriodicTimer(OnSecondElapsed, 1000);
        }

        //---------------------------------------------------------------------------------------------
        public void Start()
        {
            mSecondsLeft = mSeconds;
            mTimer.Start();
        }

        //---------------------------------------------------------------------------------------------
        public void Stop()
        {
            mTimer.Stop();
        }

        //---------------------------------------------------------------------------------------------
        public void Dispose()
        {
            mTimer.Dispose();
        }

        //---------------------------------------------------------------------------------------------
        private void OnSecondElapsed()
        {
            int left = --mSecondsLeft;
            if (left > 0)
            {
                mTickCallback?.Invoke(left);
                return;
            }
            mTimer.Stop();
            mExpiredCallback?.Invoke();
        }
    }
}
