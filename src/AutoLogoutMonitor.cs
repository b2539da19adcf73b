using System;
using System.Collections.Generic;
using Common;
using Common.Timers;
using ToolControlDevice.Hardware.DoorStatus;
using ToolControlDevice.Hardware.DrawerState;
using ToolControlSystem.Wcf;

namespace ToolControlDevice
{
    /// <summary>
    /// The device's logout monitor: the inactivity countdown of its base, and the drawers and
    /// doors. While any drawer or door is open the inactivity countdown waits; one left open for
    /// <see cref="OPEN_NAG_SECONDS"/> raises <see cref="DrawerOrDoorOpenTimeoutEvent"/> (the device
    /// nags), and closing everything after that raises <see cref="TimeoutConditionClearedEvent"/>
    /// (the nag stops) and starts the inactivity countdown again.
    /// </summary>
    public class AutoLogoutMonitor : AbstractDeviceLogoutMonitor
    {
        /// <summary>Seconds without activity before a device session ends (the device's configuration has no setting of its own).</summary>
        public const int INACTIVITY_TIMEOUT_SECONDS = 300;

        /// <summary>Seconds a drawer or door may stay open before the device nags.</summary>
        public const int OPEN_NAG_SECONDS = 120;

        /// <summary>The door's key among the open drawers (drawers are numbered from 1).</summary>
        private const int DOOR_KEY = 0;

        private readonly HashSet<int> mOpen = new HashSet<int>();
        private readonly OneShotTimer mOpenTimer;
        private bool mOpenTimeoutRaised;

        /// <summary>A drawer or door stayed open too long.</summary>
        public event Action DrawerOrDoorOpenTimeoutEvent;

        /// <summary>Everything closed after <see cref="DrawerOrDoorOpenTimeoutEvent"/>.</summary>
        public event Action TimeoutConditionClearedEvent;

        //---------------------------------------------------------------------------------------------
        public AutoLogoutMonitor(IDeviceInfo info)
            : base(info)
        {
            mOpenTimer = new OneShotTimer(OnOpenTimerExpired, OPEN_NAG_SECONDS * 1000);
            lock (mLockObject)
            {
                LoginUpdated(info.IsEmployeeLoggedIn);
            }
        }

        //---------------------------------------------------------------------------------------------
        public override void Dispose()
        {
            lock (mLockObject)
            {
                mOpenTimer.Dispose();
            }
            base.Dispose();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>A drawer opened or closed (drawer-state handler).</summary>
        public void DrawerStateChanged(DrawerStateChangeData data)
        {
            UpdateOpen(data.DrawerNumber, data.IsOpen);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The locker door's state changed (door-status handler).</summary>
        public void DoorStatusUpdatedEvent(DoorStatusData data)
        {
            UpdateOpen(DOOR_KEY, !data.IsClosed);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>A login while a drawer or door is open leaves the inactivity countdown waiting.</summary>
        protected override void OnCurrentEmployeeUpdatedEvent(WcfEmployee employee)
        {
            lock (mLockObject)
            {
                if (mOpen.Count > 0)
                {
                    Stop(false);
                }
                else
                {
                    LoginUpdated(mInfo.IsEmployeeLoggedIn);
                }
            }
        }

        //---------------------------------------------------------------------------------------------
        protected override int GetIntervalInSeconds()
        {
            return INACTIVITY_TIMEOUT_SECONDS;
        }

        //---------------------------------------------------------------------------------------------
        private void UpdateOpen(int key, bool isOpen)
        {
            bool cleared = false;
            lock (mLockObject)
            {
                bool wasAnyOpen = mOpen.Count > 0;
                if (isOpen)
                {
                    mOpen.Add(key);
                }
                else
                {
                    mOpen.Remove(key);
                }

                if (!wasAnyOpen && mOpen.Count > 0)
                {
                    // Something opened: the user is busy, so the inactivity countdown waits.
                    Stop(false);
                    mOpenTimeoutRaised = false;
                    mOpenTimer.Start();
                }
                else if (wasAnyOpen && mOpen.Count == 0)
                {
                    mOpenTimer.Stop();
                    cleared = mOpenTimeoutRaised;
                    mOpenTimeoutRaised = false;
                    if (mInfo.IsEmployeeLoggedIn)
                    {
                        Reset_NonStatic(true);
                    }
                }
            }
            if (cleared)
            {
                Log.Write("Drawers and doors closed after the open timeout");
                TimeoutConditionClearedEvent?.Invoke();
            }
        }

        //---------------------------------------------------------------------------------------------
        private void OnOpenTimerExpired()
        {
            lock (mLockObject)
            {
                if (mOpen.Count == 0 || mIsIgnoreMode)
                {
                    return;
                }
                mOpenTimeoutRaised = true;
            }
            Log.Write(Log.Type.Warning, "A drawer or door was left open");
            DrawerOrDoorOpenTimeoutEvent?.Invoke();
        }
    }
}
