using System;
using Common;
using Common.Timers;
using Microsoft.Practices.Composite.Events;
using ToolControlSystem.Events;

namespace ToolControlSystem.ThreadTimers
{
    /// <summary>
    /// Publishes <see cref="DateChangedEvent"/> whenever the local date changes: at midnight, and
    /// when the clock is set to another day. It compares the date on a background timer every
    /// <see cref="CHECK_INTERVAL_MSECS"/> milliseconds, so the event comes at most that late and
    /// a clock set back to an earlier day counts as a change too. Dispose stops it.
    /// </summary>
    public class DateChangeMonitor : IDisposable
    {
        private const int CHECK_INTERVAL_MSECS = 15000;

        private readonly IEventAggregator mEventManager;
        private readonly object mLock = new object();
        private RepeatingTimer mTimer;
        private DateTime mLastDate;

        //---------------------------------------------------------------------------------------------
        public DateChangeMonitor(IEventAggregator eventManager)
        {
            mEventManager = eventManager ?? throw new ArgumentNullException(nameof(eventManager));
            mLastDate = DateTime.Now.Date;
            mTimer = new RepeatingTimer(CheckDate, CHECK_INTERVAL_MSECS);
            mTimer.Start();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Publishes the event when the date differs from the one seen last.</summary>
        private void CheckDate()
        {
            DateTime today = DateTime.Now.Date;
            lock (mLock)
            {
                if (mTimer == null || today == mLastDate)
                {
                    return;
                }

                Log.Write($"Date changed from {mLastDate:yyyy-MM-dd} to {today:yyyy-MM-dd}");
                mLastDate = today;
            }

            mEventManager.GetEvent<DateChangedEvent>().Publish(null);
        }

        //---------------------------------------------------------------------------------------------
        public void Dispose()
        {
            lock (mLock)
            {
                mTimer?.Dispose();
                mTimer = null;
            }
        }
    }
}
