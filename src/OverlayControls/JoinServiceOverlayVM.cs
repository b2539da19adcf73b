/*
 * Runs a device's service join as a diagnostics overlay and also offers standalone diagnostic
 * tests. On activation it either uses the given join info or opens an entry view that calls back
 * into OnJoinInfoAcquired. With info in hand, a background task runs a time sync test and a TCP
 * ping, and only a passing TCP ping starts a join BackgroundWorker whose progress reports become
 * status rows. mCurrentMonitor is the row being updated, while mOverallMonitor is the join row
 * that receives the final condition. Logins are blocked from construction until OnFinished, which
 * then passes Successful to the callback.
 */
using System;
using System.ComponentModel;
using Common;
using ToolControlSystem;
using ToolControlGUI;
using ToolControlGUI.Diagnostics;
using static ToolControlDevice.Events;
using ToolControlDevice.ITNetworking;
using ToolControlDevice.Login;
using ToolControlDevice.ServiceInterface;
using ToolControlGUI.ServiceInterface;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlGUI.Shared;

namespace ToolControlDevice.OverlayControls
{
    public class JoinServiceOverlayVM : AbstractDiagnosticsVM
    {
        /// <summary>
        /// This is null until the user supplies info, and while it is null every menu action except
        /// credential editing stays disabled.
        /// </summary>
        private JoinServiceInfo mJoinInfo;
        private readonly string mDeviceSerialNumber;
        private readonly IDeviceInfo mDeviceInfo;
        /// <summary>
        /// This is set only while a join worker runs. CancelCommandExecute uses it to request
        /// cancellation, and it is disposed and cleared on completion.
        /// </summary>
        private BackgroundWorker mJoinBGW;
        private readonly Action<object> mCallback;
        private readonly bool mLaunchedAtStartup;
        
        /// <summary>
        /// The row currently receiving updates. SetupDiagnosticMonitor replaces it, and each test
        /// passes it to its service call.
        /// </summary>
        private DiagnosticTestMonitor mCurrentMonitor;
        /// <summary>
        /// The join-process row set in RunTestsThenStartProcess; ShowFinalDiagnosticsMessage
        /// finishes it with the final condition.
        /// </summary>
        private DiagnosticTestMonitor mOverallMonitor;

        /// <summary>
        /// Guards the progress handler's check-and-replace of mCurrentMonitor.
        /// </summary>
        private readonly object mLockObject = new object();
        /// <summary>
        /// Each value is cast to int to serve as its monitor's key.
        /// </summary>
        public enum DiagnosticTests
        {
            JoinProcess,
            Ping,
            TimeSync,
            TcpPing,
            StatusMessage
        }


        private bool CancellationPending { get; set; }

        /// <summary>
        /// Maps each test to a monitor with its key, label and location. Only TimeSync uses the
        /// custom-current-state monitor, and StatusMessage uses the caller's detail as its label.
        /// The join label appends the current time in long time format.
        /// </summary>
        public static DiagnosticTestMonitor TestMonitorFactory(DiagnosticTests test, string detail = null)
        {
            switch (test)
            {
                case DiagnosticTests.JoinProcess:
                    return new DiagnosticTestMonitor((int)test, GUIStrings.JoinRequest + " " + DateTime.Now.ToString("T"), ConditionLocations.ServiceJoin);
                case DiagnosticTests.Ping:
                    return new DiagnosticTestMonitor((int)test, "PING", ConditionLocations.PingTest);
                case DiagnosticTests.TimeSync:
                    return new DiagnosticsCustomCurrentStateTestMonitor((int)test, GUIStrings.TimeSync, ConditionLocations.TimeSync);
                case DiagnosticTests.TcpPing:
                    return new DiagnosticTestMonitor((int)test, "TCP Ping", ConditionLocations.TCPPingTest);
                case DiagnosticTests.StatusMessage:
                    return new DiagnosticTestMonitor((int)test, detail, ConditionLocations.Overlay);
                default:
                    throw new NotImplementedException(test.ToString());
            }
        }

        /// <summary>
        /// Creates the monitor, adds it as a new row and starts it, leaving it in mCurrentMonitor
        /// for the caller to finish.
        /// </summary>
        private void SetupDiagnosticMonitor(DiagnosticTests test, string detail = null)
        {
            mCurrentMonitor = TestMonitorFactory(test, detail);
            AddTestItem(mCurrentMonitor);
            mCurrentMonitor.Start();
        }

        public JoinServiceOverlayVM(IDeviceInfo info, string deviceSerialNumber, JoinServiceInfo joinInfo, Action<object> callback, bool launchedAtStartup)
            : base(GUIStrings.ServiceConnection, info, null)
        {
            // A blank serial number throws before logins are blocked, so nothing has to lift that
            // block.
            if (string.IsNullOrWhiteSpace(deviceSerialNumber))
            {
                throw new ArgumentException("Must provide serial number");
            }

            //Prevent logins until join completes, since it will refresh at completion.
            Info.EventManager.GetEvent<LogInScanRouteRequestEvent>().Publish(new LogInScanRouteRequest(true, "JoinServiceOverlayVM", 
                "Prevent logins"));

            mCallback = callback;
            mDeviceInfo = info;
            mJoinInfo = joinInfo;
            mDeviceSerialNumber = deviceSerialNumber;
            mLaunchedAtStartup = launchedAtStartup;

            UpdateTestInfo();
            // Each menu item is gated by MenuOptionSelectCommandCanExecute, using the location
            // given here.
            mMenuOptionsCollection.Add(new MainMenuItem("🕑", () => TimeTestCommandExecute(), ConditionLocations.TimeSync));
            mMenuOptionsCollection.Add(new MainMenuItem("PING", () => PingTestCommandExecute(), ConditionLocations.PingTest));
            mMenuOptionsCollection.Add(new MainMenuItem("TCP", () => TcpPingCommandExecute(), ConditionLocations.TCPPingTest));
            mMenuOptionsCollection.Add(new MainMenuItem("✏", () => ChangeCredentialsCommandExecute(), ConditionLocations.EditServiceCredentials));
            mMenuOptionsCollection.Add(new MainMenuItem("▶", () => RetryJoinCommandExecute(), ConditionLocations.Retry));
        }

        protected override bool MenuOptionSelectCommandCanExecute(IMenuButtonProvider option)
        {
            // Menu actions are allowed only while idle and not yet joined. Every test needs join
            // info, except credential editing, which is how info gets supplied.
            return !ProcessActive && !Successful && (mJoinInfo != null || option.Location == ConditionLocations.EditServiceCredentials);
        }

        protected override bool SettingsCommandCanExecute()
        {
            // Network settings open only while idle and not joined, and only if the overlay was
            // launched at startup or the current employee has the network administration
            // permission.
            return !ProcessActive && !Successful &&
                (mLaunchedAtStartup || mDeviceInfo.CurrentEmployeePermissionsAtDevice[(int)Permissions.NetworkAdministration]);
        }

        protected override void SettingsCommandExecute()
        {
            new NetworkSetupMenuVM(mDeviceInfo, mLaunchedAtStartup).Launch();
        }

        #region Diagnostics
        private void ChangeCredentialsCommandExecute()
        {
            // The entry view reports back through OnJoinInfoAcquired. That either restarts the
            // join or, on null, shows a cancelled message.
            new DeviceJoinServiceInfoEntryVM(mJoinInfo, Info, OnJoinInfoAcquired);
        }

        private void RetryJoinCommandExecute()
        {
            OnJoinInfoAcquired(mJoinInfo);
        }

        /// <summary>
        /// Marks the overlay busy, clears the rows and runs one test synchronously. The finally
        /// block resets ProcessActive even if the test throws. The test's bool result is ignored
        /// here.
        /// </summary>
        private void DiagnosticsRunSeparateTest(Func<bool> test)
        {
            try
            {
                ProcessActive = true;
                UpdateTestInfo();
                ClearTestItems();
                test();
            }
            finally
            {
                ProcessActive = false;
            }
        }

        private void PingTestCommandExecute()
        {
            DiagnosticsRunSeparateTest(PingTestWrapped);
        }

        private bool PingTestWrapped()
        {
            SetupDiagnosticMonitor(DiagnosticTests.Ping);
            return ServiceConnectionDiagnostics.PingTest(mJoinInfo.ServiceURL, mCurrentMonitor);
        }

        private void TimeTestCommandExecute()
        {
            DiagnosticsRunSeparateTest(TimeTestWrapped);
        }

        private bool TimeTestWrapped()
        {
            SetupDiagnosticMonitor(DiagnosticTests.TimeSync);
            return ToolControlDevice.ServiceInterface.TimeSyncer.UpdateTimeSyncStatus(mJoinInfo.ServiceURL, mCurrentMonitor);
        }

        private void TcpPingCommandExecute()
        {
            DiagnosticsRunSeparateTest(TcpPingTestWrapped);
        }

        private bool TcpPingTestWrapped()
        {
            SetupDiagnosticMonitor(DiagnosticTests.TcpPing);
            return ToolControlGUI.ServiceInterface.ServiceConnectionDiagnostics.TcpPingTest(mJoinInfo.ServiceURL,
                mJoinInfo.ServicePort, mCurrentMonitor, 8000);
        }
        #endregion

        /// <summary>
        /// Without join info, the entry view opens empty and the join starts only through its
        /// callback.
        /// </summary>
        public override void Activate()
        {
            if (mJoinInfo != null)
            {
                OnJoinInfoAcquired(mJoinInfo);
            }
            else
            {
                new DeviceJoinServiceInfoEntryVM(null, Info, OnJoinInfoAcquired);
            }
        }

        /// <summary>
        /// While busy, cancel only asks the worker to stop, and the completion handler reports the
        /// outcome. While idle, the overlay finishes. During the pre-join tests mJoinBGW is null,
        /// so cancel then has no effect.
        /// </summary>
        protected override void CancelCommandExecute()
        {
            if (ProcessActive)
            {
                if (mJoinBGW != null)
                {
                    mJoinBGW.CancelAsync();
                }
            }
            else
            {
                OnFinished();
            }
        }
        #region Join Process
        /// <summary>
        /// The info is stored first so that retries and menu tests use it. Null is treated as the
        /// user cancelling entry and is shown as a status row, with a restart hint when the overlay
        /// was launched at startup.
        /// </summary>
        private void OnJoinInfoAcquired(JoinServiceInfo joinInfo)
        {
            mJoinInfo = joinInfo;

            if (mJoinInfo == null)
            {
                Log.Write("Null info returned");

                ClearTestItems();
                SetupDiagnosticMonitor(
                    DiagnosticTests.StatusMessage,
                    GUIStrings.ServiceJoinNoInfoMessage + (mLaunchedAtStartup ? "\n" + GUIStrings.RestartIfCancelled : string.Empty));
                mCurrentMonitor.Finish(ConditionCodes.UserCancelled);
            }
            else
            {
                RunTestsThenStartProcess();
            }
        }

        private void RunTestsThenStartProcess()
        {
            ProcessActive = true;

            ClearTestItems();
            UpdateTestInfo();

            SetupDiagnosticMonitor(DiagnosticTests.JoinProcess);
            mCurrentMonitor.UpdateDetails(mJoinInfo.ServiceURL);

            mCurrentMonitor.UpdateDetails(GUIStrings.Port + ":" + mJoinInfo.ServicePort + " " + (mJoinInfo.UseHttps ? "HTTPS" : String.Empty));

            // Keeping the join row here lets the final result reach it after later rows have
            // replaced mCurrentMonitor.
            mOverallMonitor = mCurrentMonitor;

            // The tests and the join start run as a background task. The time sync result is not
            // checked; only the TCP ping decides whether to join.
            ThreadHelper.BackgroundTaskWithDisplayHandler(ConditionLocations.Retry, mDeviceInfo,
                () =>
                {
                    try
                    {
                        TimeTestWrapped();

                        if (TcpPingTestWrapped())
                        {
                            StartJoinProcess();
                        }
                        else
                        {
                            // The TCP failure is saved before the ping test replaces
                            // mCurrentMonitor. Clearing mCurrentMonitor then keeps
                            // ShowFinalDiagnosticsMessage from finishing the ping row with the TCP
                            // failure, so the final rows carry the TCP condition and location.
                            var originalCondition = mCurrentMonitor.Result; // Catch the result from the failed test
                            PingTestWrapped();
                            mCurrentMonitor = null;
                            ShowFinalDiagnosticsMessage(originalCondition.Condition, originalCondition.Location);
                            ProcessActive = false;
                        }
                    }
                    catch(Exception)
                    {
                        // The busy flag is cleared before the exception is rethrown, so the
                        // overlay does not stay locked.
                        ProcessActive = false;
                        throw;
                    }
                },
            null);
        }

        private void StartJoinProcess()
        {
            ProcessActive = true;
            mJoinBGW = JoinServiceBGWFactory.Get(mDeviceInfo, mDeviceSerialNumber, mJoinInfo, !mLaunchedAtStartup);

            mJoinBGW.ProgressChanged += OnBGWProgressChanged;
            mJoinBGW.RunWorkerCompleted += OnBGWRunWorkerCompleted;
            // The handlers are attached before RunWorkerAsync, so no progress report or completion
            // is missed.
            mJoinBGW.RunWorkerAsync();
        }

        /// <summary>
        /// The worker is detached and disposed first. The outcome is then mapped:
        /// ToolControlException carries its own condition, other errors become Exception with their
        /// message, cancellation becomes Cancelled, and only a clean run sets Successful.
        /// </summary>
        private void OnBGWRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            mJoinBGW.ProgressChanged -= OnBGWProgressChanged;
            mJoinBGW.RunWorkerCompleted -= OnBGWRunWorkerCompleted;

            mJoinBGW.Dispose();
            mJoinBGW = null;

            if (e.Error != null)
            {
                if (e.Error is ToolControlException castError)
                {
                    // Successfully cast so it was our exception type
                    ShowFinalDiagnosticsMessage(
                        castError.Condition.Condition,
                        castError.Condition.Location,
                        castError.Condition.Details);

                    // For an unexpected mapping warning, ProcessActive is cleared before the
                    // cancel command runs, so cancel finishes the overlay instead of trying to
                    // stop the already-cleared worker. The return also skips the remap check
                    // below.
                    if (castError.Condition.Condition == ConditionCodes.UnexpectedMappingWarning)
                    {
                        // Close with error to trigger restart
                        Log.Write("Auto closing overlay to trigger required restart in case of alternate logged in state.");
                        ProcessActive = false;
                        CancelCommand.Execute(null);
                        return;
                    }
                }
                else
                {
                    ShowFinalDiagnosticsMessage(ConditionCodes.Exception, null, e.Error.Message);
                }
            }
            else if (e.Cancelled)
            {
                ShowFinalDiagnosticsMessage(ConditionCodes.Cancelled, null);
            }
            else
            {
                Successful = true;
                ShowFinalDiagnosticsMessage(ConditionCodes.Success, null);
            }

            // After a failure, if the stored device row points to a different location, a location
            // update is published with the current location id.
            if(!Successful && RequiresRestartDueToDeviceRemap())
            {
                Log.Write(Log.Type.WARNING, "Unsuccessful service join remapped device location, broadcasting fake location updated event to force refresh");
                mDeviceInfo.EventManager.GetEvent<LocationUpdateEvent>().Publish(mDeviceInfo.DeviceLocation.Id);
            }

            ProcessActive = false;
        }

        /// <summary>
        /// Opens a new connection and reads the device row by serial number. The result is true
        /// when its inventory location differs from DeviceLocation.
        /// </summary>
        private bool RequiresRestartDueToDeviceRemap()
        {
            using (var conn = ToolControlDatabase.DalFactory.GetDbConnection(mDeviceInfo.DbConnectionString))
            {
                conn.Open();
                var getter = new ToolControlDatabase.Getters.WcfDeviceGetter(conn);

                return getter.GetByPrimaryKey(mDeviceInfo.Device.SerialNumber).InventoryLocationId != mDeviceInfo.DeviceLocation.Id;
            }
        }

        /// <summary>
        /// Finishes the current row, if there is one, with the condition. It then adds a Complete
        /// or Failed status row finished the same way and finishes the overall join row. When no
        /// location is passed, the location comes from mCurrentMonitor, which must then be set.
        /// </summary>
        private void ShowFinalDiagnosticsMessage(ConditionCodes conditionCode, ConditionLocations? location = null, string failureDetails = null)
        {
            var condition = new ConditionInfo(conditionCode, location ?? mCurrentMonitor.Location, failureDetails);
            mCurrentMonitor?.Finish(condition);

            SetupDiagnosticMonitor(DiagnosticTests.StatusMessage, conditionCode == ConditionCodes.Success ? GUIStrings.Complete : GUIStrings.Failed);
            mCurrentMonitor.Finish(condition);

            mOverallMonitor.Finish(condition);
        }

        private void OnBGWProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            lock (mLockObject)
            {
                // The worker's progress percentage acts as a step key, and UserState must be a
                // string. A new key finishes the current row as success and starts a row keyed by
                // it; the same key only replaces that row's details. For example, reports 1 "A", 1
                // "B", 2 "C" give a row reading B followed by a row reading C.
                if (mCurrentMonitor.SubKey != e.ProgressPercentage)
                {
                    mCurrentMonitor.Finish(ConditionCodes.Success);
                    SetupDiagnosticMonitor(DiagnosticTests.StatusMessage, (string)e.UserState);
                    mCurrentMonitor.SubKey = e.ProgressPercentage;
                }
                else
                {
                    mCurrentMonitor.ReplaceDetails((string)e.UserState);
                }
            }
        }
        #endregion

        protected override bool CancelCommandCanExecute()
        {
            // Cancel stays available until a join succeeds, and Finish becomes available only
            // then.
            return !Successful;
        }

        protected override bool FinishCommandCanExecute()
        {
            return Successful;
        }

        protected override void OnFinished()
        {
            // The log is flushed and the constructor's login block is lifted before base finishing
            // and the callback run.
            Log.Flush();

            //Allow logins after completion, since it will refresh at completion.
            Info.EventManager.GetEvent<LogInScanRouteRequestEvent>().Publish(new LogInScanRouteRequest(false, "JoinServiceOverlayVM",
                "Re-enable logins"));

            base.OnFinished();
            mCallback?.Invoke(Successful);
        }
    }
}
