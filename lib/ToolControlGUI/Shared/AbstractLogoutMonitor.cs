using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using Common.Timers;
using ToolControlSystem.Wcf;

namespace ToolControlGUI.Shared
{
    /// <summary>
    /// Ends a session after a time without activity: raises <see cref="InactivityTimeoutEvent"/>
    /// once the countdown of <see cref="GetIntervalInSeconds"/> (0 = never) runs out. The
    /// countdown starts when an employee logs in and stops when nobody is; activity (a touch on
    /// the window through the static <see cref="Reset"/>, a scan) restarts it. While
    /// <see cref="mIsIgnoreMode"/> is set the countdown does not run.
    /// </summary>
    public abstract class AbstractLogoutMonitor : IDisposable
    {
        private static readonly List<AbstractLogoutMonitor> sMonitors = new List<AbstractLogoutMonitor>();

        protected readonly IDisplayManagerInfo mInfo;
        protected readonly object mLockObject = new object();

        /// <summary>Set while an operating mode suspends the countdown.</summary>
        protected bool mIsIgnoreMode;

        private readonly OneShotTimer mTimer;
        private bool mIsRunning;
        private bool mIsDisposed;

        /// <summary>The countdown ran out.</summary>
        public event Action InactivityTimeoutEvent;

        //---------------------------------------------------------------------------------------------
        protected AbstractLogoutMonitor(IDisplayManagerInfo info)
        {
            mInfo = info;
            mTimer = new OneShotTimer(OnTimerExpired, int.MaxValue);
            mInfo.EventManager.GetEvent<CurrentEmployeeUpdatedEvent>().Subscribe(OnCurrentEmployeeUpdatedEvent);
            lock (sMonitors)
            {
                sMonitors.Add(this);
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Activity on the whole program: restarts the countdown of every running monitor.</summary>
        public static void Reset(bool logReset)
        {
            List<AbstractLogoutMonitor> monitors;
            lock (sMonitors)
            {
                monitors = sMonitors.ToList();
            }
            foreach (AbstractLogoutMonitor monitor in monitors)
            {
                lock (monitor.mLockObject)
                {
                    monitor.Reset_NonStatic(false, logReset);
                }
            }
        }

        //---------------------------------------------------------------------------------------------
        public virtual void Dispose()
        {
            lock (sMonitors)
            {
                sMonitors.Remove(this);
            }
            mInfo.EventManager.GetEvent<CurrentEmployeeUpdatedEvent>().Unsubscribe(OnCurrentEmployeeUpdatedEvent);
            lock (mLockObject)
            {
                mIsDisposed = true;
                mIsRunning = false;
                mTimer.Dispose();
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Seconds without activity before the session ends; 0 for never.</summary>
        protected abstract int GetIntervalInSeconds();

        //---------------------------------------------------------------------------------------------
        /// <summary>The current employee changed: the countdown runs while one is logged in.</summary>
        protected virtual void OnCurrentEmployeeUpdatedEvent(WcfEmployee employee)
        {
            lock (mLockObject)
            {
                LoginUpdated(false);
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Starts the countdown while an employee is logged in (a monitor built during a session
        /// starts at once), stops it when nobody is.
        /// </summary>
        protected void LoginUpdated(bool logChange)
        {
            if (mInfo.IsEmployeeLoggedIn)
            {
                Reset_NonStatic(true, logChange);
            }
            else
            {
                Stop(logChange);
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Restarts the countdown: a running one always, a stopped one only when
        /// <paramref name="startIfStopped"/>. Nothing while ignoring, disposed, or without an interval.
        /// </summary>
        protected void Reset_NonStatic(bool startIfStopped = true, bool logReset = false)
        {
            if (mIsDisposed || mIsIgnoreMode || (!mIsRunning && !startIfStopped))
            {
                return;
            }
            int seconds = GetIntervalInSeconds();
            if (seconds <= 0)
            {
                mIsRunning = false;
                mTimer.Stop();
                return;
            }
            mIsRunning = true;
            mTimer.Start(seconds * 1000);
            if (logReset)
            {
                Log.Write($"{GetType().Name}: logout countdown of {seconds} s (re)started");
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Stops the countdown.</summary>
        protected void Stop(bool logStop)
        {
            if (mIsDisposed)
            {
                return;
            }
            mIsRunning = false;
            mTimer.Stop();
            if (logStop)
            {
                Log.Write($"{GetType().Name}: logout countdown stopped");
            }
        }

        //---------------------------------------------------------------------------------------------
        private void OnTimerExpired()
        {
            lock (mLockObject)
            {
                if (!mIsRunning || mIsDisposed || mIsIgnoreMode)
                {
                    return;
                }
                mIsRunning = false;
            }
            Log.Write($"{GetType().Name}: inactivity timeout");
            InactivityTimeoutEvent?.Invoke();
        }
    }
}
