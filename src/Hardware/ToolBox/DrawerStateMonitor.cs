/*
 * Tracks whether each toolbox drawer is open and whether its last scan was good, keeps that state
 * in an observable collection for display, and mirrors the bad-scan flags to the drawer table.
 * HardwareLayerInitialized must run first: it builds one entry per connected drawer from the first
 * camera calibration entry, restores stored bad-scan flags, and subscribes to application events.
 * Hardware drawer events then update entries, write access logs, start or stop nag sounds and set
 * the drawer device status. Tool, employee, training-signature and detection events all lead to
 * the throttled RefreshDrawerConditions, which reloads state from the database. Dispose unhooks
 * the events and releases the throttler.
 */
using Common;
using Microsoft.Practices.Composite.Presentation.Events;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using ToolControlDatabase;
using ToolControlDatabase.DisplayClasses;
using ToolControlDatabase.Update;
using ToolControlDevice.Hardware.CameraBoard;
using ToolControlDevice.Hardware.DrawerState;
using ToolControlGUI;
using ToolControlGUI.Shared.Devices;
using ToolControlGUI.Tools.ToolStatus;
using ToolControlOperations.EventLog.Events.Device;
using ToolControlOperations.FoamFiles;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware.Toolbox
{
    /// <summary>
    /// Monitors the state of the drawers in the toolbox and publishes combined drawer state.
    /// </summary>
    public class DrawerStateMonitor : NotifyPropertyChangedBase, IDisposable
    {
        #region member fields

        /// <summary>
        /// Supplies the database connection string, event manager, error handler factory, device
        /// config and event-log saving used by every method here.
        /// </summary>
        private readonly IDeviceInfo mInfo;

        /// <summary>
        /// Null until HardwareLayerInitialized assigns it; Dispose checks for that case.
        /// </summary>
        private IToolboxHAL mHardwareLayer;

        /// <summary>
        /// Created on the first RefreshDrawerConditions call rather than in the constructor;
        /// Dispose disposes it and sets it back to null.
        /// </summary>
        private Throttler mRefreshDrawerConditionsThrottler;

        #endregion member fields

        /// <summary>
        /// Entries are added in drawer order with Id = index + 1, so the entry at index n is drawer
        /// n + 1; OnDrawerStateChanged indexes the collection on that basis.
        /// </summary>
        public ObservableCollectionRange<DrawerStateDisplay> DrawerStates { get; }

        #region constructor

        /// <summary>
        /// The collection starts empty and stays empty until HardwareLayerInitialized finds
        /// calibration data.
        /// </summary>
        public DrawerStateMonitor(IDeviceInfo info)
        {
            mInfo = info;
            DrawerStates = new ObservableCollectionRange<DrawerStateDisplay>();
        }

        #endregion constructor

        #region HardwareLayerInitialized

        public void HardwareLayerInitialized(IToolboxHAL hardwareLayer)
        {
            mHardwareLayer = hardwareLayer;

            // Subscribe to hardware layer events
            if (mHardwareLayer.DrawerStateChangeProvider != null)
            {
                // This subscription is made whether or not calibration data is present below.
                mHardwareLayer.DrawerStateChangeProvider.DrawerStateChangedEvent += OnDrawerStateChanged;
            }

            // The null-conditional chain skips setup when the hardware layer, the calibration set
            // or its first entry is null.
            if (mHardwareLayer?.CameraCalibrationDataSet?[0] != null)
            {
                // The setup body is wrapped by the handler from ErrorHandlerFactory.Get for this
                // condition location and invoked at once.
                mInfo.ErrorHandlerFactory.Get(
                    () =>
                    {
                        CameraCalibrationData calData = mHardwareLayer.CameraCalibrationDataSet[0];

                        int numDrawers = calData.NumToolboxDrawers; // only actually connected drawers count
                        var drawerHs = calData.DrawerCalData.Take(numDrawers).Select(d => d.DrawerPosition);
                        // Each value is the gap between consecutive drawer positions, with the
                        // first measured from -1. For example, positions 10, 25, 40 give 11, 15,
                        // 15.
                        List<int> drawerDs = new List<int>();
                        int lastH = -1;
                        foreach (var dh in drawerHs)
                        {
                            drawerDs.Add(dh - lastH);
                            lastH = dh;
                        }

                        // Ids are 1-based, and the second argument is the gap computed above.
                        var drawers = drawerDs.Select((dh, idx) => new DrawerStateDisplay(idx + 1, dh)).ToList();
                        using (DbConnection dbConnection = DalFactory.GetDbConnection(mInfo.DbConnectionString))
                        {
                            dbConnection.Open();
                            DrawerDataDb drawerDb = new DrawerDataDb(dbConnection);

                            // A stored row restores the drawer's scan state; a drawer with no row
                            // gets one created as good, so later UpdateBadScanInDb calls find a
                            // row for every drawer.
                            foreach (DrawerStateDisplay drawer in drawers)
                            {
                                WcfDrawerData wcfDrawerData = drawerDb.GetByDrawerNumber(drawer.Id);
                                if (wcfDrawerData != null)
                                {
                                    drawer.IsGoodScan = !wcfDrawerData.BadScan;
                                }
                                else
                                {
                                    drawerDb.Add(new WcfDrawerData(drawer.Id) { BadScan = false });
                                }
                            }
                        }

                        // Drawers restored as bad start a repeating nag whose sound value is
                        // DrawerOpenBadScan1 plus the drawer Id; for example, drawer 2 uses
                        // DrawerOpenBadScan1 + 2.
                        foreach (var badScanDrawer in drawers.Where(ds => !ds.IsGoodScan))
                        {
                            mInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo((SoundFiles)(SoundFiles.DrawerOpenBadScan1 + badScanDrawer.Id), null, SoundInfo.PlayOptions.NagInterval));
                        }

                        DrawerStates.ClearAndAddRange(drawers);

                        // The first refresh runs before the event subscriptions below, so events
                        // arriving afterwards see a filled collection.
                        RefreshDrawerConditions();

                        // With Prism's keepSubscriberReferenceAlive set to true, these
                        // subscriptions hold strong references, so Dispose must unsubscribe them
                        // explicitly.
                        mInfo.EventManager.GetEvent<ToolUpdateEvent>().Subscribe(OnToolUpdateEvent, ThreadOption.BackgroundThread, true);
                        mInfo.EventManager.GetEvent<CurrentEmployeeUpdatedEvent>().Subscribe(OnCurrentEmployeeUpdated, ThreadOption.BackgroundThread, true);
                        mInfo.EventManager.GetEvent<Events.DrawerTrainingSignaturesUpdatedEvent>().Subscribe(OnDrawerTrainingSignaturesUpdatedEvent, ThreadOption.BackgroundThread, true);
                        mInfo.EventManager.GetEvent<Events.ToolDetectionDataProcessingCompleteEvent>().Subscribe(OnToolDetectionDataProcessingCompleteEvent, ThreadOption.BackgroundThread, true);
                    },
                    ConditionLocations.DrawerStateMonitorHardwareLayerInitialized,
                    HandlerType.Log).Invoke();
            }
            else
            {
                Log.Write("No camera calibration data for DrawerStateMonitor, skipping init");
            }
        }

        #endregion HardwareLayerInitialized

        #region IDisposable

        public void Dispose()
        {
            mRefreshDrawerConditionsThrottler?.Dispose();
            // Setting the field to null means any later RefreshDrawerConditions call builds a new
            // throttler.
            mRefreshDrawerConditionsThrottler = null;

            if (mHardwareLayer?.DrawerStateChangeProvider != null)
            {
                mHardwareLayer.DrawerStateChangeProvider.DrawerStateChangedEvent -= OnDrawerStateChanged;
            }

            mInfo.EventManager.GetEvent<ToolUpdateEvent>().Unsubscribe(OnToolUpdateEvent);
            mInfo.EventManager.GetEvent<CurrentEmployeeUpdatedEvent>().Unsubscribe(OnCurrentEmployeeUpdated);
            mInfo.EventManager.GetEvent<Events.DrawerTrainingSignaturesUpdatedEvent>().Unsubscribe(OnDrawerTrainingSignaturesUpdatedEvent);
            mInfo.EventManager.GetEvent<Events.ToolDetectionDataProcessingCompleteEvent>().Unsubscribe(OnToolDetectionDataProcessingCompleteEvent);
        }

        #endregion IDisposable

        #region event handlers

        /// <summary>
        /// Drawer state has changed.
        /// </summary>
        /// <param name="drawerStateChangeData">the new data</param>
        void OnDrawerStateChanged(DrawerStateChangeData drawerStateChangeData)
        {
            mInfo.ErrorHandlerFactory.Get(
                () =>
                {
                    // DrawerNumber is 1-based; subtracting one gives the collection index.
                    DrawerStateDisplay displayState = DrawerStates[drawerStateChangeData.DrawerNumber - 1];
                    displayState.IsOpen = drawerStateChangeData.IsOpen;
                    // Opening only records the state and writes an access log; scan quality is
                    // judged only when the drawer closes.
                    if (drawerStateChangeData.IsOpen)
                    {
                        mInfo.SaveEventLogToDatabase(AccessLogBuilder.DrawerOpen(drawerStateChangeData.DrawerNumber, mInfo.EventInfo));
                    }
                    else
                    {
                        mInfo.SaveEventLogToDatabase(AccessLogBuilder.DrawerClose(drawerStateChangeData.DrawerNumber, mInfo.EventInfo));

                        var calData = mHardwareLayer.CameraCalibrationDataSet[0];
                        var drawerCalData = calData.DrawerCalData[drawerStateChangeData.DrawerNumber - 1];

                        // The scan counts as complete when the last line seen is at or before the
                        // complete-scan back line derived from this drawer's fiducial spacing.
                        int lastGoodLine = FoamConstants.GetCompleteScanBackLineInPixels(drawerCalData.FidSpacingInPixels);
                        bool lastLineGood = drawerStateChangeData.LastLineSeen <= lastGoodLine;

                        if (!drawerStateChangeData.IsGoodScan)
                        {
                            // Every bad scan reported by the hardware is logged, whatever the
                            // drawer's previous state.
                            mInfo.SaveEventLogToDatabase(AccessLogBuilder.DrawerFailedBadScan(drawerStateChangeData.DrawerNumber, mInfo.EventInfo));
                        }

                        if (!drawerStateChangeData.IsGoodScan || (!displayState.IsGoodScan && !lastLineGood))
                        {
                            // play "drawer closed" if is new bad scan, or bad scan already in effect and last line not seen
                            mInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.DrawerClose, null));
                            // timed out nag noise.
                            mInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.DrawerOpenBadScan1 + drawerStateChangeData.DrawerNumber, null));
                        }

                        // A drawer that was good takes a new verdict here; a drawer already bad
                        // can only be cleared in the else branch.
                        if (displayState.IsGoodScan)
                        {
                            // When the config requires a complete pull and the scan is incomplete,
                            // the drawer turns bad even if the hardware scan was good. The event
                            // log is not saved yet; it is held until logout, or dropped by a later
                            // complete good scan or by MarkAllDrawersBadScan.
                            if (mInfo.DeviceConfig.CompleteDrawerOpenForce && !lastLineGood)
                            {
                                // bad scan because we didn't see last line, and we require last line.
                                displayState.IsGoodScan = false;
                                displayState.PendingIncompleteScanEventLog =
                                    AccessLogBuilder.DrawerFailedIncompleteScan(null, drawerStateChangeData.DrawerNumber, mInfo.EventInfo);
                            }
                            else
                            {
                                displayState.IsGoodScan = drawerStateChangeData.IsGoodScan;
                            }

                            // A bad result starts a repeating nag for this drawer; a good result
                            // stops any nag already running.
                            if (!displayState.IsGoodScan)
                            {
                                mInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.DrawerOpenBadScan1 + drawerStateChangeData.DrawerNumber, null, SoundInfo.PlayOptions.NagInterval));
                            }
                            else
                            {
                                mInfo.EventManager.GetEvent<SoundStopNagRequestEvent>().Publish(SoundFiles.DrawerOpenBadScan1 + drawerStateChangeData.DrawerNumber);
                            }
                        }
                        else if (drawerStateChangeData.IsGoodScan)
                        {
                            // a drawer with a bad scan is cleared once a good scan sees the last line
                            if (lastLineGood)
                            {
                                // Dropping the pending log here means the incomplete-scan event is
                                // never saved for this drawer.
                                displayState.IsGoodScan = true;
                                displayState.PendingIncompleteScanEventLog = null;
                                mInfo.EventManager.GetEvent<SoundStopNagRequestEvent>().Publish(SoundFiles.DrawerOpenBadScan1 + drawerStateChangeData.DrawerNumber);
                            }
                        }
                    }

                    displayState.Refresh();

                    // Drawer status is set as bad when any entry reports
                    // GeneratesBadDrawerStateStatus.
                    DeviceStatusHelper.UpdateDeviceStatusState(DrawerStates.Any(ds => ds.GeneratesBadDrawerStateStatus), ToolStatuses.Drawer, mInfo, mInfo.Device.ToolId.Value, true, true);
                },
                ConditionLocations.DrawerStateMonitorOnDrawerStateChanged,
                HandlerType.Log).Invoke();
        }

        /// <summary>
        /// On logout, clears pending verify flags, writes bad-scan flags to the database and saves
        /// all deferred incomplete-scan logs in one batch; on any employee change it also requests
        /// a refresh.
        /// </summary>
        private void OnCurrentEmployeeUpdated(WcfEmployee employee)
        {
            // when no one is logged in
            if (employee.Id < 0)
            {
                foreach (DrawerStateDisplay drawerStateDisplay in DrawerStates)
                {
                    drawerStateDisplay.HasPendingVerifyOrConfirm = false;
                }

                // Compares the in-memory scan states with the stored rows and writes only the rows
                // that differ.
                UpdateBadScanInDb();

                List<WcfEventLog> incompleteScanEventLogs = new List<WcfEventLog>();
                foreach (var drawerStateDisplay in DrawerStates)
                {
                    if (drawerStateDisplay.PendingIncompleteScanEventLog != null)
                    {
                        incompleteScanEventLogs.Add(drawerStateDisplay.PendingIncompleteScanEventLog);
                        drawerStateDisplay.PendingIncompleteScanEventLog = null;
                    }
                }

                // The list may be empty when no drawer had a deferred log.
                mInfo.SaveEventLogsToDatabase(incompleteScanEventLogs);
            }

            // Runs for login as well as logout, so the refreshed states reflect the new employee
            // Id.
            RefreshDrawerConditions();
        }

        /// <summary>
        /// The list of updates is ignored; any tool update triggers a refresh.
        /// </summary>
        private void OnToolUpdateEvent(List<int> updates)
        {
            RefreshDrawerConditions();
        }

        /// <summary>
        /// The drawer number is ignored; every drawer is refreshed.
        /// </summary>
        private void OnDrawerTrainingSignaturesUpdatedEvent(int drawerNumber)
        {
            RefreshDrawerConditions();
        }

        private void RefreshDrawerConditions()
        {
            // there may sometimes be an excessive number of calls to this function, so a throttler is implemented to prevent heavy load on the interface
            if (mRefreshDrawerConditionsThrottler == null)
            {
                // The action reloads all drawer states from the database for the current employee,
                // refreshes each entry and recomputes the drawer device status. It is wrapped by
                // ErrorHandlerFactory.Invoke with a null handler type, and 500 is passed as the
                // throttler's interval.
                mRefreshDrawerConditionsThrottler = new Throttler(
                    () =>
                    {
                        mInfo.ErrorHandlerFactory.Invoke(() =>
                        {
                            using (DbConnection dbConnection = DalFactory.GetDbConnection(mInfo.DbConnectionString))
                            {
                                dbConnection.Open();
                                new DrawerDataDb(dbConnection).RefreshDrawerStates(DrawerStates, mInfo.CurrentEmployee.Id);
                            }

                            foreach (var drawerStateDisplay in DrawerStates)
                            {
                                drawerStateDisplay.Refresh();
                            }

                            DeviceStatusHelper.UpdateDeviceStatusState(DrawerStates.Any(ds => ds.GeneratesBadDrawerStateStatus), ToolStatuses.Drawer, mInfo, mInfo.Device.ToolId.Value, true, true);
                        },
                        ConditionLocations.DrawerStateMonitorRefreshDrawerConditions,
                        null);
                    },
                    500);
            }

            // Each call only requests the action; the throttler decides when it actually runs.
            mRefreshDrawerConditionsThrottler.RequestAction();
        }

        /// <summary>
        /// Update the Drawer Table to conform to the Drawer States
        /// </summary>
        private void UpdateBadScanInDb()
        {
            // Only rows whose DrawerNumber matches an entry are considered, and a row is written
            // only when its BadScan flag disagrees with the entry. BadScanDateTime is set in UTC
            // when a drawer turns bad and left unchanged when it is cleared.
            mInfo.ErrorHandlerFactory.Get(
                () =>
                {
                    using (DbConnection dbConnection = DalFactory.GetDbConnection(mInfo.DbConnectionString))
                    {
                        dbConnection.Open();
                        DrawerDataDb drawerDataDb = new DrawerDataDb(dbConnection);
                        drawerDataDb.GetListOfAll().ForEach(
                            d =>
                            {
                                DrawerStateDisplay drawer = DrawerStates.FirstOrDefault(s => s.Id == d.DrawerNumber);

                                if (drawer != null)
                                {
                                    if (drawer.IsGoodScan && d.BadScan)
                                    {
                                        // bad scan removed from record
                                        d.BadScan = false;
                                        drawerDataDb.Update(d);
                                    }
                                    else if (!drawer.IsGoodScan && !d.BadScan)
                                    {
                                        // new bad scan recorded
                                        d.BadScan = true;
                                        d.BadScanDateTime = DateTime.UtcNow;
                                        drawerDataDb.Update(d);
                                    }
                                }
                            });
                    }
                },
                ConditionLocations.DrawerStateMonitorUpdateBadScanInDb,
                HandlerType.Log).Invoke();
        }

        private void OnToolDetectionDataProcessingCompleteEvent(ToolDetectionMonitor.ToolBoxDrawerProcessingCompleteEventData data)
        {
            // A drawer whose returns are not all confirmed is marked as needing verification or
            // confirmation.
            UpdatePendingVerifyOrConfirmForDrawer(data.Drawer, !data.AllReturnsConfirmedForDrawer);
        }

        /// <summary>
        /// updates the pending verify or confirm state for a drawer number
        /// </summary>
        /// <param name="drawerNumber">drawer number, 1 based</param>
        /// <param name="newNeedsVerifyOrConfirmState">whether the drawer needs verification</param>
        private void UpdatePendingVerifyOrConfirmForDrawer(int drawerNumber, bool newNeedsVerifyOrConfirmState)
        {
            // Unknown drawer numbers are ignored, and a refresh is requested only when the flag
            // actually changes.
            DrawerStateDisplay drawer = DrawerStates.FirstOrDefault(s => s.Id == drawerNumber);
            if (drawer != null)
            {
                if (drawer.HasPendingVerifyOrConfirm != newNeedsVerifyOrConfirmState)
                {
                    drawer.HasPendingVerifyOrConfirm = newNeedsVerifyOrConfirmState;
                    RefreshDrawerConditions();
                }
            }
        }

        /// <summary>
        /// An unsecured toolbox logs a spontaneous unlock and marks every drawer bad. In both cases
        /// the Locked parameter is set to the opposite of isUnsecured in memory and in the
        /// database, and the ToolboxUnsecured status follows isUnsecured. Securing the box again
        /// does not restore scan states.
        /// </summary>
        public void ToolboxUnsecuredStateUpdated(bool isUnsecured)
        {
            if (isUnsecured)
            {
                mInfo.SaveEventLogToDatabase(AccessLogBuilder.UnlockedStartedSpontaneous(mInfo.EventInfo));
                MarkAllDrawersBadScan();
            }

            using (DbConnection dbConnection = DalFactory.GetDbConnection(mInfo.DbConnectionString))
            {
                dbConnection.Open();
                mInfo.DeviceParameters.Locked = !isUnsecured;
                new DeviceParametersDb(dbConnection)
                    .UpdateSingleParameter(ParameterNamesDevice.Locked, null, default(DateTime?), default(int?), default(double?), !isUnsecured, false);
            }

            DeviceStatusHelper.UpdateDeviceStatusState(isUnsecured, ToolStatuses.ToolboxUnsecured, mInfo, mInfo.Device.ToolId.Value, true, true);
        }

        /// <summary>
        /// Mark all drawers as suspect
        /// </summary>
        public void MarkAllDrawersSuspect()
        {
            MarkAllDrawersBadScan();
        }

        /// <summary>
        /// Any deferred incomplete-scan logs are discarded, not saved. The drawer status is set to
        /// bad directly, without checking entries, and the flags are then persisted, which stamps
        /// BadScanDateTime on every row not already marked bad.
        /// </summary>
        private void MarkAllDrawersBadScan()
        {
            foreach (DrawerStateDisplay drawerStateDisplay in DrawerStates)
            {
                drawerStateDisplay.IsGoodScan = false;
                drawerStateDisplay.PendingIncompleteScanEventLog = null;
                drawerStateDisplay.Refresh();
            }

            DeviceStatusHelper.UpdateDeviceStatusState(true, ToolStatuses.Drawer, mInfo, mInfo.Device.ToolId.Value, true, true);
            UpdateBadScanInDb();
        }

        #endregion event handlers
    }
}
