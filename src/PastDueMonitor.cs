/*
 * Keeps the "issued past due time" tool status in the local database consistent with the
 * configured past-due length in minutes. A recomputation runs in five cases: synchronously from
 * the constructor, about every two minutes via a one-shot timer restarted after each run, when the
 * parameter changes, when the user changes the time, and throttled to 5000 ms after tool updates.
 * A length of zero disables the check, and every tool currently holding the status gets an update
 * in the same form as those built for clearing. All updates go through ToolChangeLocalUpdater, and
 * a lock serializes runs.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Common;
using Common.Timers;
using Microsoft.Practices.Composite.Presentation.Events;
using ToolControlDatabase;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;
using ToolControlGUI;
using ToolControlGUI.Tools;
using ToolControlSystem.Enums;
using ToolControlSystem.Events;
using ToolControlSystem.Wcf;

namespace ToolControlDevice
{
    public class PastDueMonitor
    {
        private const int REFRESH_TIMER_INTERVAL_MSECS = 120000;

        private readonly IDeviceInfo mInfo;

        /// <summary>
        /// Zero means the past-due check is disabled.
        /// </summary>
        private int mPastDueMinutes;

        private OneShotTimer mRefreshTimer;

        private Throttler mToolUpdateThrottler;

        /// <summary>
        /// Serializes runs from the constructor, the timer, the throttler and the event handlers.
        /// </summary>
        private readonly object mUpdatePastDueStatusChangesLock = new object();

        public PastDueMonitor(IDeviceInfo info)
        {
            mInfo = info;
            // Created before the first run so that run's finally block can restart the timer.
            mRefreshTimer = new OneShotTimer(UpdatePastDueStatusChanges, 120000);
            LoadPastDueTimeParameter();
            mInfo.EventManager.GetEvent<ServiceParametersUpdateEvent>().Subscribe(OnServiceParametersChangedEvent, ThreadOption.BackgroundThread, true);
            mInfo.EventManager.GetEvent<UserChangedTimeEvent>().Subscribe(OnUserTimeChangedEvent, ThreadOption.BackgroundThread, true);
            mInfo.EventManager.GetEvent<ToolUpdateEvent>().Subscribe(OnToolUpdateEvent, ThreadOption.BackgroundThread, true);
            UpdatePastDueStatusChanges();
        }

        public void Dispose()
        {
            if (mRefreshTimer != null)
            {
                mRefreshTimer.Dispose();
                mRefreshTimer = null;
            }
            mToolUpdateThrottler?.Dispose();
            mToolUpdateThrottler = null;
            mInfo.EventManager.GetEvent<ServiceParametersUpdateEvent>().Unsubscribe(OnServiceParametersChangedEvent);
            mInfo.EventManager.GetEvent<UserChangedTimeEvent>().Unsubscribe(OnUserTimeChangedEvent);
            mInfo.EventManager.GetEvent<ToolUpdateEvent>().Unsubscribe(OnToolUpdateEvent);
        }

        private void LoadPastDueTimeParameter()
        {
            using (DbConnection dbConnection = DalFactory.GetDbConnection(mInfo.DbConnectionString))
            {
                dbConnection.Open();
                mPastDueMinutes = new ServiceParametersDb(dbConnection).GetIssuedToolPastDueMinutes();
            }
        }

        private void OnServiceParametersChangedEvent(WcfServiceParameters newParams)
        {
            // A missing value leaves the current setting in place; only a real change triggers a
            // recomputation.
            if (newParams.IssuedToolsPastDueTimeLength.HasValue)
            {
                int issuedToolsPastDueTimeLength = newParams.IssuedToolsPastDueTimeLength.Value;
                if (mPastDueMinutes != issuedToolsPastDueTimeLength)
                {
                    Log.Write($"IssuedToolsPastDueTimeLength changed from {mPastDueMinutes} to {issuedToolsPastDueTimeLength} minutes, re-evaluating past due status");
                    mPastDueMinutes = issuedToolsPastDueTimeLength;
                    UpdatePastDueStatusChanges();
                }
            }
        }

        private void OnUserTimeChangedEvent(object ignore)
        {
            // When disabled, a time change cannot alter the outcome, so no run is made; tool
            // updates below follow the same rule.
            if (mPastDueMinutes != 0)
            {
                Log.Write("User time changed event, re-evaluating past due status");
                UpdatePastDueStatusChanges();
            }
        }

        private void OnToolUpdateEvent(object _)
        {
            if (mPastDueMinutes != 0)
            {
                if (mToolUpdateThrottler == null)
                {
                    // Created lazily and throttled to 5000 ms so bursts of tool updates cause few
                    // database passes.
                    mToolUpdateThrottler = new Throttler(UpdatePastDueStatusChanges, 5000);
                }
                mToolUpdateThrottler.RequestAction();
            }
        }

        private void UpdatePastDueStatusChanges()
        {
            lock (mUpdatePastDueStatusChangesLock)
            {
                // Stopped during the run and restarted in finally, so the next periodic run is
                // timed from the end of this one and never overlaps it.
                mRefreshTimer?.Stop();
                try
                {
                    var wcfToolStatusUpdates = new List<WcfToolStatusUpdate>();
                    DateTime now = DateTime.UtcNow;
                    using (DbConnection dbConnection = DalFactory.GetDbConnection(mInfo.DbConnectionString))
                    {
                        dbConnection.Open();
                        if (mPastDueMinutes != 0)
                        {
                            // Cutoff for being past due. For example, with 60 minutes at 12:00
                            // UTC, tools issued before 11:00 UTC qualify.
                            var earlierThan = DateTime.UtcNow - TimeSpan.FromMinutes(mPastDueMinutes);
                            var getter = new IssuedToolDb(dbConnection);
                            foreach (var issuedTool in getter.GetListOfIssuedToolsNeedingPastDueStatusSet(earlierThan))
                            {
                                wcfToolStatusUpdates.Add(new WcfToolStatusUpdate(new WcfToolStatus
                                {
                                    ToolID = issuedTool.ToolId,
                                    DateApplied = now,
                                    StatusID = (int)ToolStatuses.IssuedPassedDueTime,
                                    EmployeeID = issuedTool.EmployeeId,
                                }));
                            }
                            foreach (var toolId in getter.GetToolIdsNeedingPastDueStatusCleared(earlierThan))
                            {
                                wcfToolStatusUpdates.Add(new WcfToolStatusUpdate(new WcfToolStatus
                                {
                                    ToolID = toolId,
                                    DateApplied = now,
                                    StatusID = (int)ToolStatuses.IssuedPassedDueTime,
                                }, logReasons: StatusLogReasons.None, forceHistoryRecord: true));
                            }
                        }
                        else
                        {
                            // Disabled: every tool carrying the status gets an update in the
                            // clearing form.
                            var statusQuery = new WcfToolStatusGetter(dbConnection).Execute().FilterByStatusType(ToolStatuses.IssuedPassedDueTime);
                            foreach (var issuedToolId in statusQuery.Select(ts => ts.ToolID))
                            {
                                wcfToolStatusUpdates.Add(new WcfToolStatusUpdate(new WcfToolStatus
                                {
                                    ToolID = issuedToolId,
                                    DateApplied = now,
                                    StatusID = (int)ToolStatuses.IssuedPassedDueTime,
                                }, logReasons: StatusLogReasons.None, forceHistoryRecord: true));
                            }
                        }
                    }
                    if (wcfToolStatusUpdates.Count > 0)
                    {
                        var toolUpdates = new List<WcfToolChangeUpdate>();
                        foreach (var wcfToolStatusUpdate in wcfToolStatusUpdates)
                        {
                            // Each status update is wrapped in its own tool change update.
                            toolUpdates.Add(new WcfToolChangeUpdate(wcfToolStatusUpdate.ToolStatus.ToolID, statusUpdates: new[] { wcfToolStatusUpdate }));
                        }
                        var updater = new ToolChangeLocalUpdater(toolUpdates, mInfo.DeviceLocation.Id, mInfo.UserDefinedFieldCache);
                        // The first argument passes -1 as the employee.
                        updater.Execute(-1, mInfo.EventManager, mInfo.DbConnectionString, true);
                    }
                }
                catch (Exception e)
                {
                    // Failures are only logged; finally still restarts the timer so the next
                    // periodic run happens.
                    Log.Write(e);
                }
                finally
                {
                    mRefreshTimer?.Start();
                }
            }
        }
    }
}
