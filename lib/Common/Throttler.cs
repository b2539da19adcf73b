using System;
using Common.Timers;

namespace Common
{
    /// <summary>
    /// Runs an action at most once per interval: the first request runs it after the interval, and
    /// requests that come while it waits are served by that same run.
    /// </summary>
    public class Throttler : IDisposable
    {
        private readonly OneShotTimer mTimer;

        //---------------------------------------------------------------------------------------------
        public Throttler(Action action, int intervalMillisecs)
        {
            mTimer = new OneShotTimer(action, intervalMillisecs);
        }

        //---------------------------------------------------------------------------------------------
        public void RequestAction()
        {
            if (!mTimer.Enabled)
                mTimer.Start();
        }

        //---------------------------------------------------------------------------------------------
        public void Dispose()
        {
            mTimer.Dispose();
        }
    }
}
