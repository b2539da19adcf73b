using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Common;
using Microsoft.Practices.Composite.Presentation.Events;
using ToolControlDatabase;
using ToolControlGUI;
using ToolControlSystem.Enums;

namespace ToolControlSystem.Misc
{
    /// <summary>
    /// Keeps the andon (stack) light state of a device location from the tools that belong to it
    /// (home location) in the device database:
    /// <list type="bullet">
    /// <item>Red: a tool of the location is issued past its due time (status IssuedPassedDueTime).</item>
    /// <item>Yellow: otherwise, a tool of the location is out (at another location, or issued).</item>
    /// <item>Green: every tool of the location is in it.</item>
    /// </list>
    /// Init works the state out and publishes it (<see cref="AndonLightStateChangedEvent"/>, for the
    /// hardware that drives a light), then works it out again, at most once a second, whenever tools
    /// change (<see cref="ToolUpdateEvent"/>) and publishes it again when it changed. Dispose stops it.
    /// </summary>
    public class AndonLightMonitor : IDisposable
    {
        private const int REFRESH_THROTTLE_MSECS = 1000;

        private const string PAST_DUE_TOOLS_SQL =
            @"SELECT COUNT(*) FROM Tools t
              WHERE t.Deactivated = 0 AND t.HomeLocationID = @locationId
                AND EXISTS (SELECT 1 FROM ToolStatus s WHERE s.ToolID = t.ID AND s.StatusID = @pastDue)";

        private const string TOOLS_OUT_SQL =
            @"SELECT COUNT(*) FROM Tools t
              WHERE t.Deactivated = 0 AND t.HomeLocationID = @locationId
                AND (t.DeviceLocationID IS NULL OR t.DeviceLocationID <> @locationId
                     OR EXISTS (SELECT 1 FROM IssuedTools i WHERE i.ToolID = t.ID))";

        private readonly IDisplayManagerInfo mInfo;
        private readonly int mLocationId;
        private readonly object mLock = new object();
        private Throttler mRefreshThrottler;
        private AndonLightStates? mState;
        private bool mIsSubscribed;

        //---------------------------------------------------------------------------------------------
        public AndonLightMonitor(IDisplayManagerInfo info, int locationId)
        {
            mInfo = info ?? throw new ArgumentNullException(nameof(info));
            mLocationId = locationId;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Publishes the current state and starts following tool changes.</summary>
        public void Init()
        {
            lock (mLock)
            {
                if (mIsSubscribed)
                {
                    return;
                }

                mRefreshThrottler = new Throttler(Refresh, REFRESH_THROTTLE_MSECS);
                mInfo.EventManager.GetEvent<ToolUpdateEvent>().Subscribe(OnToolUpdate, ThreadOption.BackgroundThread, true);
                mIsSubscribed = true;
            }

            Refresh();
        }

        //---------------------------------------------------------------------------------------------
        public void Dispose()
        {
            lock (mLock)
            {
                if (mIsSubscribed)
                {
                    mInfo.EventManager.GetEvent<ToolUpdateEvent>().Unsubscribe(OnToolUpdate);
                    mIsSubscribed = false;
                }

                mRefreshThrottler?.Dispose();
                mRefreshThrottler = null;
            }
        }

        //---------------------------------------------------------------------------------------------
        private void OnToolUpdate(List<int> toolIds)
        {
            lock (mLock)
            {
                mRefreshThrottler?.RequestAction();
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Works the state out; publishes it the first time and whenever it changed. A database error is logged and keeps the last state.</summary>
        private void Refresh()
        {
            AndonLightStates state;
            try
            {
                state = ReadState();
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                return;
            }

            lock (mLock)
            {
                if (!mIsSubscribed || mState == state)
                {
                    return;
                }

                mState = state;
            }

            Log.Write($"Andon light of location {mLocationId}: {state}");
            mInfo.EventManager.GetEvent<AndonLightStateChangedEvent>().Publish(state);
        }

        //---------------------------------------------------------------------------------------------
        private AndonLightStates ReadState()
        {
            using (DbConnection connection = DalFactory.GetDbConnection(mInfo.DbConnectionString))
            {
                connection.Open();

                var location = ("@locationId", SqlDbType.Int, (object)mLocationId);
                if (Count(connection, PAST_DUE_TOOLS_SQL, location, ("@pastDue", SqlDbType.Int, (int)ToolStatuses.IssuedPassedDueTime)) > 0)
                {
                    return AndonLightStates.Red;
                }

                return Count(connection, TOOLS_OUT_SQL, location) > 0 ? AndonLightStates.Yellow : AndonLightStates.Green;
            }
        }

        //---------------------------------------------------------------------------------------------
        private static int Count(DbConnection connection, string sql, params (string Name, SqlDbType Type, object Value)[] parameters)
        {
            object count = DeviceDbSql.Scalar(connection, sql, parameters);
            return count == null ? 0 : Convert.ToInt32(count);
        }
    }
}
