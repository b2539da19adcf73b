/*
 * Keeps a duplex WCF connection from a device to its service and runs one background thread that
 * connects, downloads license and device key data after each connect, and then pushes locally
 * queued pending updates, event log batches and file transfer requests to the service. The thread
 * sleeps on a monitor and is woken through KickBackgroundProcess, which event aggregator
 * subscriptions, timer callbacks, TryConnect and Dispose call. Flush failures become condition
 * codes stored per location, which drive a device-wide communication-error status, and randomized
 * back-off timers that hold the failing flush kind until they expire. Connection state lives in
 * IsConnected, whose setter starts or stops the reconnect timer and publishes the change in
 * auto-connect mode. A diagnostics callback, set through a request event, receives a monitor for
 * each connection step.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Common;
using Common.Timers;
using Microsoft.Practices.Composite.Events;
using Microsoft.Practices.Composite.Presentation.Events;
using ToolControlDatabase;
using ToolControlDatabase.ChangeLogging;
using ToolControlDatabase.Getters;
using ToolControlDatabase.UpdateManagers;
using ToolControlDevice.FileManagement;
using ToolControlGUI;
using ToolControlGUI.Diagnostics;
using ToolControlGUI.Events;
using ToolControlGUI.Licensing;
using ToolControlGUI.ServiceInterface;
using ToolControlGUI.Shared.FileManagement;
using ToolControlGUI.Shared.ServiceInterface;
using ToolControlGUI.Tools;
using ToolControlGUI.Tools.ToolStatus;
using ToolControlOperations.FileTransfer;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;
using ToolControlGUI.Shared.Devices;
using Update = ToolControlDatabase.Update;
using static ToolControlDevice.Events;

namespace ToolControlDevice.ServiceInterface
{
    /// <summary>
    /// Owns the background thread started by the constructor in auto-connect mode; Dispose sets
    /// mCancel and pulses the monitor so the loop closes the channel and returns.
    /// </summary>
    public class DeviceServiceConnectionManager
    {
        /// <summary>
        /// Backing field for IsConnected; assign through the property so the timer, event and
        /// out-of-service side effects in the setter are not skipped.
        /// </summary>
        private bool mIsConnected;
        /// <summary>
        /// Monitor shared by BackgroundProcess, which waits on it, and KickBackgroundProcess, which
        /// pulses it. The pending-data check and the Wait run under this lock, so a kick that
        /// arrives after the check blocks until Wait releases the lock and still wakes the thread.
        /// </summary>
        private object mLockObject = new object();
        
        /// <summary>
        /// Set on each successful connect and cleared only after both the license and the device
        /// key downloads complete, so a failed download is retried on the next loop pass while
        /// connected.
        /// </summary>
        private bool mPostConnectionDownloadPending;

        /// <summary>
        /// Version string of a software update that has already been downloaded; non-empty means a
        /// restart is awaited, and it is cleared once a connect reports a service version equal to
        /// the running one.
        /// </summary>
        private string mSoftwareUpdatePending;

        /// <summary>
        /// True while the pending-update and event-log back-off timer runs;
        /// FlushUpdatesAndEventLogsWrapConditions does nothing while it is set, and the loop may
        /// wait instead of retrying.
        /// </summary>
        private volatile bool mPendingUpdateEventLogConditionWaitActive;
        /// <summary>
        /// True while the file-transfer back-off timer runs; FlushFileTransferWrapConditions
        /// returns false without touching the request table while it is set.
        /// </summary>
        private volatile bool mFileTransferConditionWaitActive;
        /// <summary>
        /// Set from ServicePendingUpdatePauseRequestEvent; while true FlushTopPriorityPendingUpdate
        /// sleeps one second and reports progress without sending, so FlushPendingUpdates keeps
        /// cycling until the pause is lifted or mCancel is set.
        /// </summary>
        private volatile bool mPendingUpdatePauseRequested;

        /// <summary>
        /// Created once in the constructor with the callback handler; it stays null when the
        /// constructor returns early on invalid parameters, and GetServiceInterface then logs an
        /// error and returns null.
        /// </summary>
        private readonly DuplexChannelFactory<IDeviceService> mChannelFactory;
        /// <summary>
        /// Rebuilt on every successful Connect call using the streaming port the service returns,
        /// so StreamService only works after ConnectToService has reached that point at least once.
        /// </summary>
        private ChannelFactory<IFileStreamService> mStreamChannelFactory;
        private IDeviceServiceCallback mCallbackHandler;

        /// <summary>
        /// Current duplex channel; ConnectToService replaces it on every connection attempt, and
        /// its Closed and Faulted events are hooked to OnChannelClosed.
        /// </summary>
        public IDeviceService DeviceService { get; private set; }
        public IFileStreamService StreamService
        {
            // Each read builds a new channel from the stream factory; nothing is cached, so two
            // reads return two separate channels.
            get { return mStreamChannelFactory.CreateChannel(); }
        }

        private readonly IDeviceInfo mInfo;

        private readonly string mSerialNumber;
        private readonly string mServiceName;
        /// <summary>
        /// Validated by the constructor to lie in 0 to 65535 before it is stored.
        /// </summary>
        private readonly int mServicePort;
        private readonly bool mUseHttps;
        /// <summary>
        /// Copy of immediateConnect; only when true does the IsConnected setter manage the timers
        /// and publish ServiceConnectionStatusUpdatedEvent, and only then does a background thread
        /// exist.
        /// </summary>
        private readonly bool mAutoConnectionMode;
        /// <summary>
        /// Lets the first failed connection attempt assign IsConnected = false once more, which
        /// runs the setter's auto-mode branch that the constructor's earlier assignment could not
        /// reach.
        /// </summary>
        private bool mInitialConnectionAttemptMade;
        private OneShotTimer mRetryTimer;
        private OneShotTimer mFileTransferWaitTimer;
        private OneShotTimer mPendingUpdateEventLogWaitTimer;

        /// <summary>
        /// Used as the reconnect interval and as the initial interval of both condition timers;
        /// those two are later started with an explicit random interval of 120 to 299 seconds.
        /// </summary>
        private const int RETRY_CONNECT_INTERVAL_MILLISECONDS = 30000;

        /// <summary>
        /// Result of the last connection attempt, passed back into TryServiceOp as the previous
        /// code on the next attempt and reset to Normal on log rollover.
        /// </summary>
        private ConditionCodes mLastConnectionAttemptResultCode;
        public bool IsConnected
        {
            get { return mIsConnected; }
            private set
            {
                // The setter has no equality check, so assigning the current value again still
                // reruns all side effects below.
                mIsConnected = value;

                // Any change of connection state cancels both condition back-off waits, so after a
                // reconnect the pending updates, event logs and file transfers are tried at once
                // instead of after the old delay.
                if (mAutoConnectionMode)
                {
                    mFileTransferWaitTimer?.Stop();
                    mFileTransferConditionWaitActive = false;
                    mPendingUpdateEventLogWaitTimer?.Stop();
                    mPendingUpdateEventLogConditionWaitActive = false;

                    if (value)
                    {
                        mRetryTimer?.Stop();
                    }
                    else
                    {
                        // Disconnecting arms the reconnect timer, whose callback wakes the loop
                        // after 30 seconds if still disconnected and not cancelled.
                        mRetryTimer?.Start();
                    }

                    mInfo.EventManager.GetEvent<ServiceConnectionStatusUpdatedEvent>().Publish(value);
                }

                // Runs in both modes: the out-of-service status is set to the inverse of the
                // connection state for the device's own tool id; errors are logged and swallowed
                // so the setter never throws.
                try
                {
                    DeviceStatusHelper.UpdateDeviceStatusState(!value, ToolStatuses.IsOutOfService, mInfo, mInfo.Device.ToolId.Value, false, false);
                }
                catch(Exception e)
                {
                    Log.Write(e);
                }
            }
        }

        /// <summary>
        /// Guards mCommunicationErrors and the published error flag, since UpdateCommunicationError
        /// is called from the flush thread and from the service callback handler.
        /// </summary>
        private readonly object mCommErrorLockObject = new object();
        /// <summary>
        /// Holds one condition per location and only non-Normal ones; an empty dictionary means the
        /// device has no active communication error.
        /// </summary>
        private readonly Dictionary<ConditionLocations, ConditionInfo> mCommunicationErrors = new Dictionary<ConditionLocations, ConditionInfo>();
        /// <summary>
        /// Set by Dispose, by a deactivation result and by a completed software download; the loop
        /// exits on its next check and the flush loops stop early.
        /// </summary>
        private volatile bool mCancel;
        
        /// <summary>
        /// Monitor of the connection step in progress; StartDiagnostics replaces it,
        /// FinishDiagnostics finishes it, and ConnectToServiceWrapConditions clears it after each
        /// attempt.
        /// </summary>
        private DiagnosticTestMonitor mCurrentDiagnosticsMonitor;

        /// <remarks>we keep state here because the status is updated in a static way, not through a tool or device</remarks>
        private bool? mCommunicationErrorIsActive;

        /// <summary>
        /// Filled by GetServiceInfo during a successful connect, before IsConnected becomes true.
        /// </summary>
        public WcfServiceInfo ServiceInfo { get; private set; }

        /// <summary>
        /// With invalid parameters the constructor returns before subscribing, building the channel
        /// factory, creating timers or starting the thread, so the manager stays idle and
        /// disconnected.
        /// </summary>
        public DeviceServiceConnectionManager(string serialNumber, string serviceUrl, int servicePort, bool useHttps,
                                              IDeviceInfo info, bool immediateConnect = true)
        {
            mInfo = info;
            mSerialNumber = serialNumber;

            // Runs before mAutoConnectionMode is assigned, so at this point the setter only
            // updates the out-of-service status and skips the timers and the status event.
            IsConnected = false;

            // For example a blank serial number, a port of -1 or a port of 70000 all take this
            // branch.
            if (string.IsNullOrWhiteSpace(serialNumber) || string.IsNullOrWhiteSpace(serviceUrl) ||
                servicePort < 0 || servicePort > 65535)
            {
                Log.Write("Parameters do not support service connection, going idle");
                return;
            }
            mServiceName = serviceUrl;
            mServicePort = servicePort;
            mUseHttps = useHttps;

            // Connect to WCF Service
            mCallbackHandler = new ServiceCallbacks(mInfo, serialNumber,
                (cLoc, cInfo) => { UpdateCommunicationError(cLoc, cInfo); });

            // Handlers run on background threads, and the third argument keeps strong references
            // to this instance, so Dispose must unsubscribe them for the instance to be released.
            mInfo.EventManager.GetEvent<ServiceConnectionPulseEvent>().Subscribe(OnServicePulseRequest, ThreadOption.BackgroundThread, true);
            mInfo.EventManager.GetEvent<EventUpdateEvent>().Subscribe(OnEventUpdate, ThreadOption.BackgroundThread, true);
            mInfo.EventManager.GetEvent<FileTransferRequestUpdateEvent>().Subscribe(OnFileRequestUpdate, ThreadOption.BackgroundThread, true);
            mInfo.EventManager.GetEvent<ServiceDiagnosticsRequestEvent>().Subscribe(OnServiceDiagnosticsRequested, ThreadOption.BackgroundThread, true);
            mInfo.EventManager.GetEvent<ServicePendingUpdatePauseRequestEvent>().Subscribe(OnServicePendingUpdatePauseRequest, ThreadOption.BackgroundThread, true);
            // The callback handler passed here receives service calls and reports their conditions
            // through UpdateCommunicationError via the lambda above.
            mChannelFactory = ServiceConnector.MakeDeviceChannelFactory(serviceUrl, servicePort, useHttps, mCallbackHandler);

            // Timers are created before the thread starts because the loop and the IsConnected
            // setter start them as soon as the first attempt fails.
            mRetryTimer = new OneShotTimer(OnRetryTimeoutExpired, RETRY_CONNECT_INTERVAL_MILLISECONDS);
            mFileTransferWaitTimer = new OneShotTimer(OnFileTransferConditionWaitTimeoutExpired, RETRY_CONNECT_INTERVAL_MILLISECONDS);
            mPendingUpdateEventLogWaitTimer = new OneShotTimer(OnPendingUpdateEventLogWaitTimerExpired, RETRY_CONNECT_INTERVAL_MILLISECONDS);
            mAutoConnectionMode = immediateConnect;
            
            if (immediateConnect)
            {
                Log.Write("Starting backgroundprocess to connect to service");

                // Marked as a background thread so it does not keep the process alive on exit.
                var thread = new Thread(BackgroundProcess)
                {
                    IsBackground = true,
                    Name = "ServiceConnectionBackgroundThread"
                };
                thread.Start();

                // Rollover and channel-fault handling are wired only in auto-connect mode,
                // alongside the thread that reacts to them.
                Log.LogRolloverEvent += OnLogRolloverEvent;
                mInfo.EventManager.GetEvent<ServiceConnectionFaultedEvent>().Subscribe(OnServiceConnectionFaultedEvent, ThreadOption.BackgroundThread, true);
            }
            else
            {
                // In this mode no thread exists, so KickBackgroundProcess, TryConnect and the
                // event handlers pulse a monitor nobody waits on.
                Log.Write("Immediate connect was NOT requested");
            }
        }

        private void OnServicePendingUpdatePauseRequest(bool isPaused)
        {
            // Only the flag is updated; the flush thread reads it before each pending update it
            // takes.
            Log.Write(Log.Type.ANALYTIC, $"Setting PendingUpdatePauseRequest to {isPaused}");
            mPendingUpdatePauseRequested = isPaused;
        }

        private void OnLogRolloverEvent()
        {
            /*
             * When the log rolls over, trigger any communication error conditions again
             * to log the current state for the fresh log.
             */
            mLastConnectionAttemptResultCode = ConditionCodes.Normal;
        }

        /// <summary>
        /// mCancel is set first so that whatever wakes the thread next sees it; the final pulse
        /// then wakes a waiting loop, which closes the channel if connected and returns.
        /// </summary>
        public void Dispose()
        {
            mCancel = true;

            Log.LogRolloverEvent -= OnLogRolloverEvent;

            // Timers are disposed and nulled, so later timer starts in the setter and loop use
            // null-conditional calls and do nothing.
            if (mRetryTimer != null)
            {
                mRetryTimer.Dispose();
                mRetryTimer = null;
            }
            if (mFileTransferWaitTimer != null)
            {
                mFileTransferWaitTimer.Dispose();
                mFileTransferWaitTimer = null;
            }
            if (mPendingUpdateEventLogWaitTimer != null)
            {
                mPendingUpdateEventLogWaitTimer.Dispose();
                mPendingUpdateEventLogWaitTimer = null;
            }
            if (mInfo != null)
            {
                mInfo.EventManager.GetEvent<EventUpdateEvent>().Unsubscribe(OnEventUpdate);
                mInfo.EventManager.GetEvent<FileTransferRequestUpdateEvent>().Unsubscribe(OnFileRequestUpdate);
                mInfo.EventManager.GetEvent<ServiceConnectionPulseEvent>().Unsubscribe(OnServicePulseRequest);
                mInfo.EventManager.GetEvent<ServiceConnectionFaultedEvent>().Unsubscribe(OnServiceConnectionFaultedEvent);
                mInfo.EventManager.GetEvent<ServiceDiagnosticsRequestEvent>()
                     .Unsubscribe(OnServiceDiagnosticsRequested);
                mInfo.EventManager.GetEvent<ServicePendingUpdatePauseRequestEvent>().Unsubscribe(OnServicePendingUpdatePauseRequest);
            }

            // Clearing the handler here does not rebuild the channel factory, which still holds
            // the handler given at construction.
            mCallbackHandler = null;
            KickBackgroundProcess();
        }

        public void TryConnect()
        {
            // Does not connect synchronously; it wakes the loop, which connects only if it is
            // disconnected and not cancelled.
            KickBackgroundProcess();
        }

        public IDeviceService GetServiceInterface()
        {
            // Lazily creates the duplex channel when none exists, hooking Closed and Faulted so a
            // later failure breaks the connection state.
            if (DeviceService == null)
            {
                if(mChannelFactory != null)
                {
                    DeviceService = mChannelFactory.CreateChannel();
                    ((ICommunicationObject) DeviceService).Closed += OnChannelClosed;
                    ((ICommunicationObject) DeviceService).Faulted += OnChannelClosed;
                }
                else
                {
                    Log.Write(Log.Type.ERROR, "Channel factory does not exist");
                }
            }
            return DeviceService;
        }

        private void OnRetryTimeoutExpired()
        {
            // The loop restarts this one-shot timer after each further failed attempt, so this
            // check keeps retries going every 30 seconds until connected or cancelled.
            if (!IsConnected && !mCancel)
            {
                KickBackgroundProcess(); //try connecting again
            }
        }

        private void OnFileTransferConditionWaitTimeoutExpired()
        {
            // The flag is cleared before the kick so both the wait condition and
            // FlushFileTransferWrapConditions see the back-off as over; while disconnected the
            // reconnect path handles the resume.
            mFileTransferConditionWaitActive = false;
            if (IsConnected)
            {
                KickBackgroundProcess();
            }
        }

        private void OnPendingUpdateEventLogWaitTimerExpired()
        {
            // Same pattern as the file transfer timer, for the pending update and event log
            // back-off.
            mPendingUpdateEventLogConditionWaitActive = false;
            if (IsConnected)
            {
                KickBackgroundProcess();
            }
        }

        //Thread entry, loops forever connecting to the service and waiting until we need to 
        //go ask the service for something (connect, long polling for work done, etc)
        private void BackgroundProcess()
        {
            while (true)
            {
                // Cancellation is checked at the top of each pass, so a cancel set during a flush
                // takes effect after that flush returns.
                if (mCancel)
                {
                    Log.Write("Service connection background process exiting");
                    try
                    {
                        // The handlers are removed before Close so that closing does not re-enter
                        // OnChannelClosed and run BreakConnection on a shutting-down instance.
                        if (IsConnected)
                        {
                            Log.Write("Channel closing ...");
                            ICommunicationObject co = (ICommunicationObject)DeviceService;
                            co.Faulted -= OnChannelClosed;
                            co.Closed -= OnChannelClosed;
                            co.Close(); // this has a chance to fault and throw an exception, which we just catch and log
                            Log.Write("Channel closed");
                        }
                        else
                        {
                            Log.Write("Channel not connected");
                        }
                    }
                    catch(Exception e)
                    {
                        Log.Write(e);
                    }
                    return;
                }

                // IsConnected is checked twice because ConnectToServiceWrapConditions may set it
                // to true, letting the same pass go on to download and flush.
                if (!IsConnected)
                {
                    ConnectToServiceWrapConditions();
                }
                
                if (IsConnected)
                {
                    // The license and device key download runs before flushing so it completes on
                    // the first pass after a connect.
                    PostConnectionDownloadWrapConditions();
                    FlushDataToService();
                }
                else
                {
                    // Rearms the one-shot reconnect timer on each failed pass, since the setter
                    // only starts it on an assignment.
                    mRetryTimer?.Start();
                }
                
                //wait until we can do something interesting
                lock (mLockObject)
                {
                    // Reads the database under the lock, so a kick from another thread waits until
                    // this check has finished and the thread is waiting.
                    var dataPending = IsAnyDataPending();
                    // if a condition wait timer is running, wait for it instead of retrying
                    // timer will kick start background thread when it times out
                    if (!mCancel 
                        && (!IsConnected
                            || dataPending == DeviceDataToServicePendingValues.None
                            || ((mFileTransferConditionWaitActive
                                 || !dataPending.HasFlag(DeviceDataToServicePendingValues.FileTransfer))
                                && (mPendingUpdateEventLogConditionWaitActive
                                    || !dataPending.HasFlag(DeviceDataToServicePendingValues.EventLogOrPendingUpdate)))))
                    {
                        // Waits when not cancelled and either disconnected, nothing is pending, or
                        // every pending kind is held by its back-off. Example: only FileTransfer
                        // pending with its wait active waits; only FileTransfer pending with the
                        // wait inactive loops straight into another flush pass.
                        Monitor.Wait(mLockObject);
                    }
                }
            }
        }

        private void PostConnectionDownloadWrapConditions()
        {
            // Both downloads must finish before the flag is cleared; a failure leaves it set and
            // the next connected pass retries both.
            if (mPostConnectionDownloadPending)
            {
                try
                {
                    var licenseGetter = new LicenseGetter(mInfo.StreamInterface, mInfo.GuiType);
                    // LicenseRefreshedEvent is published only when the service returned a license.
                    if (licenseGetter.ForceGetFromService() != null)
                    {
                        mInfo.EventManager.GetEvent<LicenseRefreshedEvent>().Publish(null);
                    }
                    DeviceKeyGetter.DownloadFromService(mInfo.StreamInterface);
                    mPostConnectionDownloadPending = false;
                }
                catch (ToolControlException e)
                {
                    Log.Write(e);
                }
                catch (Exception e)
                {
                    Log.Write(e);
                }
            }
        }

        private DeviceDataToServicePendingValues IsAnyDataPending()
        {
            // Opens a short-lived connection of its own for this check, separate from the one
            // FlushDataToService holds during a pass.
            using (var dbConnection = DalFactory.GetDbConnection(mInfo.DbConnectionString))
            {
                dbConnection.Open();
                var eventLogDb = new Update.EventLogDb(dbConnection, false);
                // Returns flags, so several pending kinds can be reported together and tested with
                // HasFlag in the wait condition.
                return eventLogDb.IsAnyServiceUpdates();
            }
        }

        private DiagnosticTestMonitor GenerateMonitor(ServiceConnectDiagnosticsVM.DiagnosticTests test, string details)
        {
            // Builds a monitor without starting it; OnServiceDiagnosticsRequested uses this for
            // status-only termination messages that are never run as steps.
            return ServiceConnectDiagnosticsVM.TestMonitorFactory(
                test,
                ConditionLocations.ServiceConnection,
                details);
        }

        private DiagnosticTestMonitor StartDiagnostics(ServiceConnectDiagnosticsVM.DiagnosticTests test, string details = null)
        {
            // Replaces the current monitor without finishing the previous one, so callers finish
            // each step before starting the next.
            mCurrentDiagnosticsMonitor = GenerateMonitor(test, details);
            // The argument tells the monitor whether a diagnostics listener is present, which is
            // the same test used for every start and finish call here.
            mCurrentDiagnosticsMonitor.Start(mDiagnosticsCallback != null);
            mDiagnosticsCallback?.Invoke(mCurrentDiagnosticsMonitor);
            return mCurrentDiagnosticsMonitor;
        }

        private void FinishDiagnostics(ConditionCodes result)
        {
            // Finishes only the most recent step monitor; nothing happens when none is current.
            mCurrentDiagnosticsMonitor?.Finish(result, null, mDiagnosticsCallback != null);
        }

        private void ConnectToService()
        {
            // Any exception thrown from here reaches TryServiceOp in
            // ConnectToServiceWrapConditions, which turns it into the attempt's condition code.
            if(!IsConnected)
            {
                // A channel from a previous attempt keeps its event hooks otherwise, and a late
                // Closed or Faulted from it would break the new connection.
                if (DeviceService != null)
                {
                    var co = (ICommunicationObject) DeviceService;
                    //Unsubscribe now so that we dont accidentally subscribe multiple times when
                    //creating the DeviceService below
                    co.Closed -= OnChannelClosed;
                    co.Faulted -= OnChannelClosed;
                }


                //Everything bad that happens here would be handled by the retry timer,
                //unless there is a license issue
                StartDiagnostics(ServiceConnectDiagnosticsVM.DiagnosticTests.CreatingChannel);
                mCurrentDiagnosticsMonitor.UpdateDetails($"{mServiceName}: {mServicePort} (Https: {mUseHttps})");
                // Creating the channel does not contact the service; the first remote call,
                // Connect below, is where network failures surface.
                DeviceService = mChannelFactory.CreateChannel();

                var co2 = (ICommunicationObject)DeviceService;
                co2.Closed += OnChannelClosed;
                co2.Faulted += OnChannelClosed;
                FinishDiagnostics(ConditionCodes.Normal);

                // Time sync and ping tests run only while a diagnostics listener is registered, so
                // normal reconnects skip them.
                if (mDiagnosticsCallback != null)
                {
                    var timeSyncMonitor = StartDiagnostics(ServiceConnectDiagnosticsVM.DiagnosticTests.TimeSyncTest);
                    TimeSyncer.UpdateTimeSyncStatus(mServiceName, timeSyncMonitor);

                    // When the TCP ping fails the attempt is abandoned here, so Connect is not
                    // tried against an unreachable endpoint.
                    if (!ServiceConnectionDiagnostics.TcpPingTest(mServiceName, mServicePort,
                                                    StartDiagnostics(ServiceConnectDiagnosticsVM.DiagnosticTests.TcpPingTest), 8000))
                    {
                        // Read before the ICMP ping starts a new monitor, because StartDiagnostics
                        // replaces mCurrentDiagnosticsMonitor and the TCP result would be lost.
                        var condition = mCurrentDiagnosticsMonitor.Result.Condition;
                        ServiceConnectionDiagnostics.PingTest(mServiceName,
                                                   StartDiagnostics(ServiceConnectDiagnosticsVM.DiagnosticTests.IcmpPingTest));

                        // Starting the Connecting step before throwing lets the wrapper's
                        // FinishDiagnostics mark that step with the failure code.
                        StartDiagnostics(ServiceConnectDiagnosticsVM.DiagnosticTests.Connecting);
                        throw new ToolControlException(new ConditionInfo(condition, ConditionLocations.ServiceConnection));
                    }
                }

                StartDiagnostics(ServiceConnectDiagnosticsVM.DiagnosticTests.Connecting);
                // Sends the serial number and running version; the reply supplies the streaming
                // port and the version the service expects.
                var connectionInfo = DeviceService.Connect(mSerialNumber, AppInfo.AppVersion);
                FinishDiagnostics(ConditionCodes.Normal);
                // Built here so StreamService points at the streaming port from this connect
                // before any download or file transfer needs it.
                mStreamChannelFactory = ServiceConnector.MakeStreamChannelFactory(mServiceName, connectionInfo.StreamingPort, mServicePort, mUseHttps);

                // On a version mismatch the method returns without setting IsConnected, so the
                // device never flushes data while running a version the service does not expect.
                if(connectionInfo.SoftwareVersion != AppInfo.AppVersion)
                {
                    StartDiagnostics(ServiceConnectDiagnosticsVM.DiagnosticTests.SoftwareUpdate);

                    //If we already downloaded the software update, but the device is still active
                    //then we don't need to do anything, wait for shutdown request to restart
                    if (!connectionInfo.SoftwareVersion.Equals(mSoftwareUpdatePending))
                    {
                        // Example: running version A, service reports B and nothing is pending, so
                        // B is downloaded; a later connect reporting B again only marks the
                        // restart as pending.
                        HandleSoftwareMismatch(connectionInfo.SoftwareVersion);
                        mCurrentDiagnosticsMonitor.UpdateDetails(GUIStrings.Downloading + " " + GUIStrings.Complete);
                    }
                    else
                    {
                        mCurrentDiagnosticsMonitor.UpdateDetails(GUIStrings.Restart + " " + GUIStrings.Pending);
                    }
                    
                    FinishDiagnostics(ConditionCodes.Normal);

                    return;
                }
                //reaching here means we don't have an update to apply
                if (!string.IsNullOrEmpty(mSoftwareUpdatePending))
                {
                    // if we get here then we just finished an update and are starting the new software, tell everyone.
                    mSoftwareUpdatePending = null;
                    // Subscribers receive null here, which ends the pending-update state that
                    // HandleSoftwareMismatch announced with a version string.
                    mInfo.EventManager.GetEvent<SoftwareUpdatePendingEvent>().Publish(null);
                }

                // ServiceInfo is fetched before IsConnected is set, so listeners of the status
                // event see it filled in.
                ServiceInfo = DeviceService.GetServiceInfo();
                mPostConnectionDownloadPending = true;
                // This is the only place a connection attempt sets IsConnected to true.
                IsConnected = true;

                Log.Write("Connected to Service");
            }
        }

        private void ConnectToServiceWrapConditions()
        {
            // 'Common' end-to-end connecting info
            var connectDiagnosticsFullMonitor = StartDiagnostics(
                                                            ServiceConnectDiagnosticsVM.DiagnosticTests.Test);
            // The previous result code is passed in and the new one stored, so each attempt is
            // compared with the last.
            mLastConnectionAttemptResultCode = ServiceOperationWrapper.TryServiceOp(mInfo, ConditionLocations.ServiceConnection,
                ConnectToService, mLastConnectionAttemptResultCode, false).Condition;
            // On failure the step in progress, such as CreatingChannel or Connecting, is finished
            // with the failure code; on success ConnectToService has already finished its steps.
            if (mLastConnectionAttemptResultCode != ConditionCodes.Normal)
            {
                FinishDiagnostics(mLastConnectionAttemptResultCode);
            }
            // Finishes the overall Test monitor started above, whatever the outcome.
            connectDiagnosticsFullMonitor.Finish(mLastConnectionAttemptResultCode, null, mDiagnosticsCallback != null);
            // Cleared so OnServiceDiagnosticsRequested reports no step in progress between
            // attempts.
            mCurrentDiagnosticsMonitor = null;

            /* 
             * Special handling of the deactivated case: a deactivated device that attempts to talk
             * to the service once more is forced to shut down, and this scenario is logged.
             */
            if (mLastConnectionAttemptResultCode == ConditionCodes.NoPermission)
            {
                Log.Write(Log.Type.ANALYTIC, "Service connection attempt notified device of deactivation. Requesting shutdown.");
                // Setting mCancel stops the loop after this pass, and the shutdown request names
                // this method as its source.
                mCancel = true;
                mInfo.EventManager.GetEvent<ShutdownRequestEvent>()
                        .Publish(new ShutdownRequestInfo(ShutdownTypes.ServiceDeactivation,
                                                            nameof(ConnectToServiceWrapConditions)));
            }
            else if(!mInitialConnectionAttemptMade && mLastConnectionAttemptResultCode != ConditionCodes.Normal)
            {
                // Only the first failed attempt reaches here; reassigning false runs the setter's
                // auto-mode branch, which starts the retry timer and publishes the disconnected
                // status.
                mInitialConnectionAttemptMade = true;
                IsConnected = false;
            }
        }

        private void HandleSoftwareMismatch(string newSoftwareVersion)
        {
            Log.Write("Downloading software update for version " + newSoftwareVersion);
            // The download runs synchronously on the background thread over a new stream channel,
            // so the loop is blocked until it finishes or throws.
            new UpdateFileGetter(mInfo.GuiType.GetUpdateFileType(), StreamService).Execute();
            Log.Write("Software update download complete, publishing pending update event");
            // mCancel stops the loop after this pass, so no more connect attempts or flushes run
            // while the restart is awaited.
            mCancel = true;
            mSoftwareUpdatePending = newSoftwareVersion;
            mInfo.EventManager.GetEvent<SoftwareUpdatePendingEvent>().Publish(newSoftwareVersion);
        }

        private void OnFileRequestUpdate(object[] obj)
        {
            // Clearing the flag lets the next pass try the file transfer at once; the back-off
            // timer keeps running and clears the flag and kicks again when it fires.
            mFileTransferConditionWaitActive = false;//service is telling us we have something to transfer, so stop the timer
            OnEventUpdate(obj);
        }

        private void OnEventUpdate(object[] obj)
        {
            // While disconnected nothing is kicked; the data stays in the database and is found by
            // IsAnyDataPending after reconnecting.
            if (IsConnected)
            {
                KickBackgroundProcess();
            }
        }

        private void OnServicePulseRequest(bool bypassTimer)
        {
            // bypassTimer lets a caller force an immediate connection attempt while disconnected
            // instead of waiting for the retry timer.
            if (IsConnected || bypassTimer)
            {
                KickBackgroundProcess();
            }
        }

        private void FlushDataToService()
        {
            // One database connection serves the whole flush pass, including the transactions that
            // enlist it.
            using (var dbConnection = DalFactory.GetDbConnection(mInfo.DbConnectionString))
            {
                dbConnection.Open();
                var loopAgain = true;
                // Pending updates and event logs are flushed before each file transfer, so new
                // updates are not held behind a long series of transfers. The loop ends when no
                // transfer was done, the file back-off is active, the connection dropped or
                // mCancel is set.
                while (loopAgain && !mCancel)
                {
                    FlushUpdatesAndEventLogsWrapConditions(dbConnection); // if condition active, this will skip this time, and the file transfer below
                    if (IsConnected)
                    {
                        // A file transfer error also returns true, but it starts the back-off
                        // first, so the next pass of this loop returns false and ends it.
                        loopAgain = FlushFileTransferWrapConditions(dbConnection);
                    }
                    else
                    {
                        loopAgain = false;
                    }
                }
            }
        }

        private void FlushPendingUpdates(System.Data.Common.DbConnection dbConnection, out bool eventLogRefreshRequired)
        {
            // Becomes true if any flushed update needed an id remap, which makes the caller
            // discard its event batch and read it again.
            eventLogRefreshRequired = false;

            while (true)
            {
                bool idRemapUpdate;
                // Updates are handled one at a time in priority order until none remain or mCancel
                // is set; exceptions propagate and leave the current row in the table.
                if (mCancel || !FlushTopPriorityPendingUpdate(dbConnection, out idRemapUpdate))
                {
                    break;
                }
                eventLogRefreshRequired = eventLogRefreshRequired || idRemapUpdate;
            }
        }

        private bool FlushTopPriorityPendingUpdate(System.Data.Common.DbConnection dbConnection, out bool idRemapRequired)
        {
            // Returns true when an update was handled or the queue is paused, and false when the
            // table is empty; the out flag reports whether local tool ids were remapped.
            idRemapRequired = false;

            var pendingUpdateDb = new Update.PendingUpdateDb(dbConnection);

            var priorityPendingUpdate = pendingUpdateDb.GetTopPriority();

            if (priorityPendingUpdate != null)
            {
                if (mPendingUpdatePauseRequested)
                {
                    //Give others an opportunity to bypass the in-progress lock without waiting on the pause to toggle off
                    Thread.Sleep(1000);
                    // Returns true without deleting the row, so the caller loops again and
                    // rechecks the pause a second later.
                    return true;
                }

                try
                {
                    switch (priorityPendingUpdate.UpdateType)
                    {
                        case PendingUpdateTypes.DefaultToolUpdate:

                            // Default tool ids of 100000 and above are rejected as non-local and
                            // the row is deleted so it does not block the queue.
                            if (priorityPendingUpdate.ToolId >= 100000)
                            {
                                Log.Write(Log.Type.ERROR,
                                    "Invalid pending update, devices cannot modify non-local default tools.  Deleting: " +
                                    priorityPendingUpdate.LogInfo());
                                pendingUpdateDb.Delete(priorityPendingUpdate);
                            }
                            else
                            {
                                var localDefaultTool =
                                    new WcfDefaultToolGetter(dbConnection).GetByPrimaryKey(priorityPendingUpdate.UpdateId);
                                if (localDefaultTool == null)
                                {
                                    // The break leaves the switch, so the method returns true
                                    // after deleting the orphaned row.
                                    pendingUpdateDb.Delete(priorityPendingUpdate);
                                    break;
                                }
                                // A master default id below 100000 triggers a device part number
                                // sync with the service, and the resulting list is published to
                                // MasterToolUpdateEvent.
                                if (localDefaultTool.MasterIdDefault < 100000)
                                {
                                    var dpns = new DevicePartNumberSyncer().SyncWithService(DeviceService,
                                        mInfo.DbConnectionString, mInfo.DeviceLocation.Id, mInfo.UserDefinedFieldCache);

                                    mInfo.EventManager.GetEvent<MasterToolUpdateEvent>().Publish(dpns);
                                }
                                else
                                {
                                    WcfDefaultToolGetter defaultToolGetter = new WcfDefaultToolGetter(dbConnection);
                                    // Full OTF update. 
                                    var conflictingDefaultTools = defaultToolGetter.FilterByPartNumberAndIssueBehavior(localDefaultTool.PartNumber, localDefaultTool.IssueBehavior);
                                    // The highest id among local default tools with the same part
                                    // number and issue behavior picks the winner. Example: ids 12
                                    // and 100034 with local 12 gives 100034, so 12 is remapped
                                    // onto it; if 12 were the maximum, it would be sent to the
                                    // service as new.
                                    var maxExistingDefaultId = conflictingDefaultTools.Max(e => e.Id);
                                    WcfDefaultTool existingDefaultTool = null;

                                    if (maxExistingDefaultId == localDefaultTool.Id) //no existing tool, send new one in
                                    {
                                        existingDefaultTool = ServiceOperationWrapper.FaultExceptionToToolControlWrapper(() => 
                                            DeviceService.AddDefaultTool(localDefaultTool));
                                    }
                                    else
                                    {
                                        existingDefaultTool = conflictingDefaultTools.First(e => e.Id == maxExistingDefaultId);
                                    }

                                    using (var transaction = new System.Transactions.TransactionScope())
                                    {
                                        // The connection was opened before the scope existed, so
                                        // it has to be enlisted explicitly for its commands to
                                        // join the transaction.
                                        dbConnection.EnlistTransaction(System.Transactions.Transaction.Current);
                                        var devicePartNumberSyncDb = new Update.DevicePartNumberSyncDb(dbConnection,
                                            mInfo.DeviceLocation.Id, mInfo.UserDefinedFieldCache);

                                        devicePartNumberSyncDb.RemapDefaultTool(localDefaultTool.Id, existingDefaultTool);
                                        transaction.Complete();
                                    }

                                    // The row is deleted only after the remap committed; an
                                    // exception earlier keeps it for a retry.
                                    pendingUpdateDb.Delete(priorityPendingUpdate);
                                }//new local tool
                            } //Not local tool
                                    break; //PendingUpdateTypes.DefaultToolUpdate
                        case PendingUpdateTypes.DeviceDrawer:
                            var drawerNumber = priorityPendingUpdate.UpdateId;

                            // Drawer numbers above 14 are logged as invalid and the row is deleted
                            // without contacting the service.
                            if (drawerNumber > 14)
                            {
                                Log.Write(Log.Type.ERROR, "Invalid pending update, drawer number exceeds max value.  Deleting: " + priorityPendingUpdate.LogInfo());
                            }
                            else
                            {
                                // For this update type the ToolId column carries the responsible
                                // employee id.
                                var responsibleEmployeeId = priorityPendingUpdate.ToolId;


                                var deviceToolSyncDb = new Update.DeviceToolSyncDb(dbConnection, responsibleEmployeeId, mInfo.UserDefinedFieldCache);
                                var devicePocketSyncInfo = deviceToolSyncDb.GetDrawerSyncInfoForService(drawerNumber, mInfo.DeviceLocation.Id);
                                ServiceOperationWrapper.FaultExceptionToToolControlWrapper(() =>
                                {
                                    Log.Write($"About to sync drawer {drawerNumber} to service, employeeId {responsibleEmployeeId}");
                                    Log.Write(
                                        $"Syncing {devicePocketSyncInfo.PocketInfo.Count} pockets with {devicePocketSyncInfo.PalletInfo?.Count ?? 0} pallet relationships to service");
                                    // The service returns remapping data for pockets, which is
                                    // applied locally in one transaction so a failure leaves no
                                    // partial remap.
                                    var syncData = DeviceService.SyncDeviceDrawer(devicePocketSyncInfo, responsibleEmployeeId);
                                    Log.Write("Service returned drawer sync data, processing...");
                                    using (var transaction = new System.Transactions.TransactionScope())
                                    {
                                        dbConnection.EnlistTransaction(System.Transactions.Transaction.Current);

                                        deviceToolSyncDb = new Update.DeviceToolSyncDb(dbConnection, responsibleEmployeeId, mInfo.UserDefinedFieldCache);
                                        deviceToolSyncDb.RemapDevicePockets(syncData);
                                        transaction.Complete();
                                    }

                                    // Published after the commit so cached pocket data for this
                                    // drawer is read again from the remapped rows.
                                    mInfo.EventManager.GetEvent<Events.InvalidateCachedPocketsForDrawerDataEvent>().Publish(drawerNumber);
                                    Log.Write("Done syncing drawer to service");
                                });
                            }

                            // Reached only when the sync did not throw, because exceptions are
                            // rethrown by the catch blocks below.
                            pendingUpdateDb.Delete(priorityPendingUpdate);
                            break;
                        case PendingUpdateTypes.DeviceParameters:
                            var parameterDb = new Update.DeviceParametersDb(dbConnection);
                            // Collects every distinct device parameter marked as backed up, reads
                            // each current value and sends them together in one call.
                            var backedUpParameters =
                                ((ParameterNamesDevice[])Enum.GetValues(typeof(ParameterNamesDevice))).Distinct().Where(pn => pn.IsBackedUp())
                                                                                                      .Select(pn =>
                                                                                                       parameterDb.Get(pn))
                                                                                                      .ToList();
                            ServiceOperationWrapper.FaultExceptionToToolControlWrapper(
                                () => DeviceService.BackupDeviceParameters(backedUpParameters));
                            pendingUpdateDb.Delete(priorityPendingUpdate);
                            break;
                        case PendingUpdateTypes.PocketUpdate:
                            var pocket = new WcfPocketGetter(dbConnection).GetByPrimaryKey(priorityPendingUpdate.UpdateId);
                            // Rows whose pocket, drawer or signature no longer exists are deleted
                            // without a service call.
                            if (pocket != null)
                            {
                                ServiceOperationWrapper.FaultExceptionToToolControlWrapper(() =>
                                    DeviceService.UpdatePocket(pocket));
                            }
                            pendingUpdateDb.Delete(priorityPendingUpdate);
                            break;
                        case PendingUpdateTypes.DrawerUpdate:
                            WcfDrawerData drawerData = new Update.DrawerDataDb(dbConnection).GetByDrawerNumber(priorityPendingUpdate.UpdateId);
                            if (drawerData != null)
                            {
                                ServiceOperationWrapper.FaultExceptionToToolControlWrapper(() => DeviceService.UpdateDrawerData(drawerData));
                            }
                            pendingUpdateDb.Delete(priorityPendingUpdate);
                            break;
                        case PendingUpdateTypes.PocketSignaturesUpdate:
                            WcfPocketSignature signature = new Update.PocketSignaturesDb(dbConnection, mInfo.DeviceLocation.Id)
                                                         .GetByPocketId(priorityPendingUpdate.UpdateId);
                            if (signature != null)
                            {
                                List<WcfPocketSignature> pocketSignatures = new List<WcfPocketSignature> { signature };
                                ServiceOperationWrapper.FaultExceptionToToolControlWrapper(() => DeviceService.UpdatePocketSignatures(pocketSignatures));
                            }
                            pendingUpdateDb.Delete(priorityPendingUpdate);
                            break;
                        case PendingUpdateTypes.ToolUpdate:
                        case PendingUpdateTypes.QuantityUpdate:
                        case PendingUpdateTypes.StatusUpdate:
                        case PendingUpdateTypes.ToolMaintenanceUpdate:
                        case PendingUpdateTypes.ToolNonMaintenanceUpdate:
                        case PendingUpdateTypes.PocketIdUpdate:
                        case PendingUpdateTypes.KitToolUpdate:

                            // The tool handler deletes the rows it consolidates itself, and this
                            // case deletes nothing further.
                            HandleToolPendingUpdate(priorityPendingUpdate.ToolId, pendingUpdateDb, dbConnection, out idRemapRequired);
                            break;
                        case PendingUpdateTypes.ToolDeactivateUpdate:
                            WcfTool tool =
                                new WcfToolGetter(dbConnection).GetByPrimaryKey(priorityPendingUpdate.ToolId);

                            // The local tool is marked deactivated through the normal tool update
                            // path before the service is told the responsibility change is
                            // complete.
                            if (tool != null)
                            {
                                tool.Deactivated = true;
                                var updater =
                                    new ToolUpdater(
                                        new WcfToolUpdate
                                        {
                                            ToolID = priorityPendingUpdate.ToolId,
                                            Tool = tool
                                        },
                                        mInfo.UserDefinedFieldCache, false, false);
                                updater.ManageUpdate(new LogInfo(dbConnection, -1, DateTime.UtcNow));
                            }

                            ServiceOperationWrapper.FaultExceptionToToolControlWrapper(
                                () =>
                                DeviceService.ToolResponsibilityUpdateComplete(priorityPendingUpdate.ToolId));

                            pendingUpdateDb.Delete(priorityPendingUpdate);
                            break;
                        case PendingUpdateTypes.ToolResponsibilityUpdate:
                            // For this update type UpdateId is the tool id used for logging and
                            // LocationId is the new home location.
                            var logToolId = priorityPendingUpdate.UpdateId;
                            var newHomeLocationId = priorityPendingUpdate.LocationId;

                            var requestedTools = ServiceOperationWrapper.FaultExceptionToToolControlWrapper(() =>
                            {
                                var tools = new List<WcfToolUpdate>();
                                GetAndMergeTools(priorityPendingUpdate.ToolId);
                                return tools;

                                // Builds the list depth first with children added before their kit
                                // parent. Example: parent P with children A and B gives A, B, P.
                                void GetAndMergeTools(int requestedToolId)
                                {
                                    WcfToolUpdate toolUpdate = DeviceService.GetToolUpdate(requestedToolId);
                                    if (toolUpdate.KitTools != null)
                                    {
                                        //also request children, and add the master tool to the list after.
                                        foreach (var childTool in toolUpdate.KitTools)
                                        {
                                            GetAndMergeTools(childTool.ChildId.Value);
                                        }
                                    }
                                    tools.Add(toolUpdate);
                                }
                            });

                            var logInfo = new LogInfo(dbConnection, logToolId, DateTime.UtcNow);
                            // Computes restock event logs from the incoming tools before their
                            // locations are changed below.
                            var restockList = ToolResponsibilityRequester.LogChanges(logInfo, requestedTools.Select(t => t.Tool).ToList(),
                                new WcfToolResponsibilityUpdate(requestedTools.Select(t => t.ToolID).ToList(), newHomeLocationId, true));

                            //As a sanity check, make sure that the update isnt trying to pull across other devices children.
                            requestedTools.ForEach(t =>
                            {
                                // Every fetched tool, children included, is assigned to this
                                // device and the new home location before anything is sent or
                                // stored.
                                t.Tool.DeviceLocationID = mInfo.DeviceLocation.Id;
                                t.Tool.HomeLocationID = newHomeLocationId;
                                if (t.KitTools != null)
                                {
                                    foreach(var kitTool in t.KitTools)
                                    {
                                        // Kit entries get their top parent set to their direct
                                        // parent; RefreshAllTopParentIds recomputes these after
                                        // the local update.
                                        kitTool.TopParentId = kitTool.ParentId;
                                    }
                                }
                            });

                            try
                            {

                                // The service is updated and told the request is complete before
                                // any local change, so a service failure leaves the local data and
                                // the pending row untouched.
                                ServiceOperationWrapper.FaultExceptionToToolControlWrapper(() =>
                                {
                                    DeviceService.UpdateTools(requestedTools.Select(
                                        t => new WcfToolUpdate
                                        {
                                            ToolID = t.ToolID,
                                            Tool = t.Tool
                                        }).ToList()
                                    );
                                    DeviceService.ToolResponsibilityUpdateComplete(priorityPendingUpdate.ToolId);
                                });

                                // Local tool updates, top parent refresh, restock logs and
                                // deletion of the pending row commit together.
                                using (var transaction = new System.Transactions.TransactionScope())
                                {
                                    dbConnection.EnlistTransaction(System.Transactions.Transaction.Current);

                                    requestedTools.ForEach(t =>
                                    {
                                        var toolUpdater = new ToolUpdater(t, mInfo.UserDefinedFieldCache, false, false);

                                        toolUpdater.ManageUpdate(logInfo);
                                    });

                                    (new Update.ToolsParentChildDb(dbConnection)).RefreshAllTopParentIds();

                                    var eventLogDb = new Update.EventLogDb(logInfo.DbConnection, false);
                                    eventLogDb.AddEventLogs(restockList);

                                    pendingUpdateDb.Delete(priorityPendingUpdate);
                                    transaction.Complete();
                                }

                                requestedTools.ForEach(t =>
                                {
                                    ToolGuiUpdater.FireEvents(
                                                        mInfo.EventManager,
                                                        t);
                                });
                                // Publishing EventUpdateEvent also reaches this instance's
                                // OnEventUpdate, which kicks the loop so the new restock logs are
                                // sent.
                                mInfo.EventManager.GetEvent<EventUpdateEvent>()
                                     .Publish(restockList.ToArray());

                            }
                            catch (ToolControlValidationException ex)
                            {
                                // Only a TagIDKey integrity violation counts as already resolved;
                                // other validation errors propagate and keep the row.
                                if (ex.ValidationErrors.Any(e => e.Type == ValidationErrorTypes.IntegrityViolation && e.Field == FieldTypes.TagIDKey))
                                {
                                    // tool already resolved by previous sync response
                                    Log.Write(ex);
                                    pendingUpdateDb.Delete(priorityPendingUpdate);
                                }
                                else
                                {
                                    throw;
                                }
                            }
                            break;
                        case PendingUpdateTypes.BatteryUpdate:
                            // Every battery row is reported in one call, however many
                            // BatteryUpdate rows were queued.
                            var batteryUpdates = new Update.BatteryDb(dbConnection).GetListOfAll();
                            ServiceOperationWrapper.FaultExceptionToToolControlWrapper(
                                () => DeviceService.ReportBatteryStatus(batteryUpdates));

                            pendingUpdateDb.Delete(priorityPendingUpdate);
                            break;
                        case PendingUpdateTypes.SessionUpdate:
                            ServiceOperationWrapper.FaultExceptionToToolControlWrapper(
                                () => DeviceService.ReportSession(new WcfSession(
                                    mInfo.DeviceLocation.Id, priorityPendingUpdate.UpdateId,
                                    mInfo.Device.SerialNumber,
                                    ArchiveImageFileOps.GetTimeStampString(priorityPendingUpdate.TimeUpdated)
                                    )));

                            pendingUpdateDb.Delete(priorityPendingUpdate);
                            break;
                        case PendingUpdateTypes.DrawerRoisUpdate:
                            var roisDrawerNumber = priorityPendingUpdate.UpdateId;
                            // The same drawer limit as DeviceDrawer applies; ROI sync info is read
                            // with no responsible employee.
                            if (roisDrawerNumber > 14)
                            {
                                Log.Write(Log.Type.ERROR, "Invalid pending update, drawer number exceeds max value.  Deleting: " + priorityPendingUpdate.LogInfo());
                            }
                            else
                            {
                                var roisSyncInfo = new Update.DeviceToolSyncDb(dbConnection, -1, mInfo.UserDefinedFieldCache).GetDrawerSyncInfoForService(roisDrawerNumber, mInfo.DeviceLocation.Id);
                                ServiceOperationWrapper.FaultExceptionToToolControlWrapper(() => DeviceService.UpdateDrawerRois(roisSyncInfo));
                            }
                            pendingUpdateDb.Delete(priorityPendingUpdate);
                            break;
                        case PendingUpdateTypes.DeviceActivation:
                            WcfDevice deviceInfo = new WcfDeviceGetter(dbConnection).GetByPrimaryKey(mInfo.Device?.SerialNumber ?? "z");
                            if (deviceInfo != null)
                            {
                                // The device record is sent with its last connect time set to the
                                // current UTC time.
                                deviceInfo.LastConnect = DateTime.UtcNow;
                                ServiceOperationWrapper.FaultExceptionToToolControlWrapper(
                                    () => DeviceService.DeviceUpdate(new WcfDeviceUpdate { Device = deviceInfo }));
                            }
                            pendingUpdateDb.Delete(priorityPendingUpdate);
                            break;
                        default:
                            Log.Write(Log.Type.ERROR,
                                "Deleting unexpected pending update: " + priorityPendingUpdate.LogInfo());
                            // Unknown update types are deleted so they cannot block the queue
                            // indefinitely.
                            pendingUpdateDb.Delete(priorityPendingUpdate);
                            break;
                    }
                }
                catch (CommunicationObjectFaultedException ex)
                {
                    // Each catch logs with the update's details and rethrows, so the row stays;
                    // channel failures end up breaking the connection, others start the back-off.
                    Log.Write(Log.Type.ERROR, "Pending update request failed: " + priorityPendingUpdate.LogInfo() + ": " + ex.Message);
                    throw;
                }
                catch (CommunicationObjectAbortedException ex)
                {
                    Log.Write(Log.Type.ERROR, "Pending update request failed: " + priorityPendingUpdate.LogInfo() + ": " + ex.Message);
                    throw;
                }
                catch (ToolControlException ex)
                {
                    Log.Write(Log.Type.ERROR, "Pending update request failed: " + priorityPendingUpdate.LogInfo() + "\n Service threw " + ex.Message);
                    throw;
                }
                catch (Exception ex)
                {
                    // unexpected exception, exception is logged above, do not process as if service threw exception
                    Log.Write(Log.Type.ERROR,
                        $"Pending update request failed: {priorityPendingUpdate.LogInfo()}\n Unexpected exception: {ex}");
                    throw;
                }
                // if we get here then we just finished a transfer without exception
                return true;
            }
            // No pending update exists, which ends FlushPendingUpdates' loop.
            return false;
        }


        /// <summary>
        /// Combines outstanding device updates for tools across several rows into a single call.
        /// PendingUpdate list will be pruned as information is collected
        /// </summary>
        private WcfToolUpdate CombinePendingUpdatesForSingleTool(System.Data.Common.DbConnection dbConnection, List<WcfPendingUpdate> updates, int toolId)
        {
            // Merges all queued rows for one tool into a single update object; the caller later
            // deletes exactly the rows left in the list.
            var toolGetter = new WcfToolGetter(dbConnection);

            var retVal = new WcfToolUpdate()
            {
                ToolID = toolId
            };

            // If this is below the ID offset, the tool is not synced yet.  Correct tool ID needs to be resolved first.
            if (toolId < 100000)
            {
                // For an unsynced tool only the full tool record is sent, and the pruning keeps
                // the other rows in the table until its id is resolved.
                retVal.Tool = toolGetter.GetByPrimaryKey(toolId);
                updates.RemoveAll(u => u.UpdateType != PendingUpdateTypes.ToolUpdate); // Only tool updates are actionable
            }
            else
            {
                // Each row type fills its own part of the update; duplicate rows of one type read
                // the same data again.
                foreach (var update in updates)
                {
                    switch (update.UpdateType)
                    {
                        case PendingUpdateTypes.ToolUpdate:
                            retVal.Tool = toolGetter.GetByPrimaryKey(toolId);
                            if (retVal.Tool == null)
                            {
                                // A tool missing locally is sent as a deactivated placeholder
                                // carrying only its id.
                                retVal.Tool = new WcfTool(toolId) { Deactivated = true };
                            }
                            break;
                        case PendingUpdateTypes.ToolMaintenanceUpdate:
                            retVal.UpdateIssuedTool = true;
                            retVal.IssuedTool = new Update.IssuedToolDb(dbConnection).GetById(toolId);

                            break;
                        case PendingUpdateTypes.ToolNonMaintenanceUpdate:
                            retVal.ToolMaintenances = new WcfToolMaintenanceGetter(dbConnection)
                                                         .FilterByToolId(toolId).ToArray();
                            break;
                        case PendingUpdateTypes.PocketIdUpdate:
                            // A tool without a pocket is sent with -1 as its pocket id.
                            retVal.PocketIdUpdate = toolGetter.GetByPrimaryKey(toolId).PocketID ?? -1;
                            break;
                        case PendingUpdateTypes.QuantityUpdate:
                            retVal.QuantityUpdate = toolGetter.GetByPrimaryKey(toolId).Quantity;
                            break;
                        case PendingUpdateTypes.StatusUpdate:
                            retVal.ToolStatuses = new WcfToolStatusGetter(dbConnection)
                                                         .FilterByToolId(toolId).ToArray();
                            break;
                        case PendingUpdateTypes.KitToolUpdate:
                            retVal.KitTools = new WcfToolsParentChildGetter(dbConnection)
                                                         .FilterByParentId(toolId).ToArray();
                            break;
                        default:
                            break;
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Attempts to consolidate all pending service updates for a particular tool and send them to the server.
        /// </summary>
        private void HandleToolPendingUpdate(int toolId, Update.PendingUpdateDb pendingUpdateDb, System.Data.Common.DbConnection dbConnection, out bool idRemapRequired)
        {
            // Deactivation and responsibility rows are excluded because their own cases in
            // FlushTopPriorityPendingUpdate handle them.
            var toolUpdateList = pendingUpdateDb.GetAllUpdatesForToolID(toolId).Where(
                u => u.UpdateType != PendingUpdateTypes.ToolDeactivateUpdate
                && u.UpdateType != PendingUpdateTypes.ToolResponsibilityUpdate
                )
                    .ToList();
            // Ids below 100000 are local ones, so sending such a tool requires remapping its id
            // afterwards.
            idRemapRequired = (toolId < 100000);


            var toolUpdates = new List<WcfToolUpdate>() { CombinePendingUpdatesForSingleTool(dbConnection, toolUpdateList, toolId) };
            var toolUpdate = toolUpdates.First();

            // A tool without a local record has a null Tool and therefore no parent check.
            var parentToolId = toolUpdate.Tool?.ParentToolID;

            /*
             * If a tool has an ID below the offset (meaning it has not been synced from service)
             * and it has a parent (it is part of a kit), then the parent must first be
             * synced first.  Recursively call this method with the parent.
             */
            if (parentToolId != null && parentToolId < 100000)
            {
                // The parent is synced instead and this tool's rows stay in the table for a later
                // call; example: child 100500 with parent 42 handles 42 first.
                Log.Write(
                    $"Pending tool update for {toolId} has un-synced parent id {parentToolId.Value}.  Syncing parent instead.");
                // The out flag is overwritten by the recursive call, so it reports the remap
                // status of the tool actually sent.
                HandleToolPendingUpdate(parentToolId.Value, pendingUpdateDb, dbConnection, out idRemapRequired);
                return;
            }

            if (toolUpdate.KitTools != null)
            {
                // Any kit child with a local id is synced before its parent, in the same way as
                // the parent case above.
                var kitTool = toolUpdate.KitTools.FirstOrDefault(kt => kt.ChildId < 100000);
                if (kitTool != null)
                {
                    Log.Write(
                        $"Pending kit tool update for {toolId} has un-synced child id {kitTool.ChildId.Value}.  Syncing child instead.");
                    HandleToolPendingUpdate(kitTool.ChildId.Value, pendingUpdateDb, dbConnection, out idRemapRequired);
                    return;
                }
            }

            if (toolUpdate.IssuedTool?.LoggingToolId != toolId)
            {
                // With no issued tool record the lifted comparison is false and this branch is
                // skipped.
                if (toolUpdate.IssuedTool?.LoggingToolId < 100000)
                {
                    Log.Write(
                        $"Pending tool update for {toolId} has un-synced logging tool id {toolUpdate.IssuedTool.LoggingToolId}.  Syncing parent instead.");
                    HandleToolPendingUpdate(toolUpdate.IssuedTool.LoggingToolId, pendingUpdateDb, dbConnection, out idRemapRequired);
                    return;
                }
            }

            try
            {
                // GetToolUpdateHandleConflict may return different serial number request IDs
                // So they will need to be recorded against the new numbers
                var (toolInfoConflict, resolvedLogList) =
                    DeviceToolSyncer.ToolUpdateToServiceHandleInfoConflict(toolUpdates, DeviceService,
                        out var resolvedToolUpdates);

                // Row deletion and id remapping commit together, so a failed remap leaves the rows
                // for another attempt.
                using (var transaction = new System.Transactions.TransactionScope())
                {
                    dbConnection.EnlistTransaction(System.Transactions.Transaction.Current);

                    // Mark all attempted updates completed
                    foreach (var update in toolUpdateList)
                    {
                        // Deletes only the rows left after CombinePendingUpdatesForSingleTool's
                        // pruning.
                        pendingUpdateDb.Delete(update);
                    }

                    // if local id changed, remap drawers and populate other device tables with changes after the fact.
                    // if Info conflict against different tool row, record subsequent update against that row during upload
                    if (idRemapRequired || toolInfoConflict)
                    {
                        // A local id change or an info conflict against another tool row requires
                        // remapping the device tables to the resolved tools and logs.
                        var deviceToolSyncDb = new Update.DeviceToolSyncDb(dbConnection, -1, mInfo.UserDefinedFieldCache);
                        deviceToolSyncDb.RemapDeviceTools(resolvedToolUpdates, resolvedLogList);
                    }
  
                    transaction.Complete();
                }

                if (idRemapRequired || toolInfoConflict)
                {
                    /* Publish the master tool ID update and standard local tool ID update if the local ID changed */
                    var firstUpdateToolId = resolvedToolUpdates.First().Tool.ID;
                    // The first resolved tool's master id and both its new and old local ids are
                    // published so listeners refresh either one.
                    var serverMasterToolId = new ToolControlDatabase.Getters.WcfToolGetter(dbConnection)
                                                 .GetByPrimaryKey(firstUpdateToolId)
                                                 .MasterToolID;
                    this.mInfo.EventManager.GetEvent<MasterToolUpdateEvent>().Publish(new List<int> { serverMasterToolId });
                    this.mInfo.EventManager.GetEvent<ToolUpdateEvent>().Publish(new List<int> { firstUpdateToolId, toolId });
                }
            }
            catch (ToolControlValidationException ex)
            {
                if (ex.ValidationErrors.Any(e => e.Type == ValidationErrorTypes.IntegrityViolation && e.Field == FieldTypes.TagIDKey))
                {
                    // tool already resolved by previous sync response
                    Log.Write(ex);
                    // Deletes every row gathered for this tool, not just the top priority one.
                    toolUpdateList.ForEach(u => pendingUpdateDb.Delete(u));
                    return;
                }
                throw;
            }
        }

        private bool FlushFileTransferWrapConditions(System.Data.Common.DbConnection dbConnection)
        {
            // While the back-off is active no request is read, and false ends FlushDataToService's
            // loop.
            if (!mFileTransferConditionWaitActive)
            {
                try
                {
                    bool fileTransferRequired = FlushFileTransfer(dbConnection);
                    // A successful pass clears any FileTransfer condition, whether or not a
                    // request was found.
                    UpdateCommunicationError(ConditionLocations.FileTransfer,
                        new ConditionInfo(ConditionCodes.Normal, ConditionLocations.FileTransfer));
                    return fileTransferRequired;
                }
                catch (ToolControlException ex)
                {
                    // Every ToolControlException starts the back-off, though DBError and
                    // TransferFileAccess are not recorded here.
                    StartFileTransferConditionWaitTimer();
                    switch (ex.Condition.Condition)
                    {
                        case ConditionCodes.DBError: //handled upstream
                        case ConditionCodes.TransferFileAccess: //handled upstream
                            break;
                        default:
                            UpdateCommunicationError(ConditionLocations.FileTransfer, ex.Condition);
                            break;
                    }
                    // True makes the caller loop once more, and the active back-off then returns
                    // false and ends that loop.
                    return true;
                }
                catch (Exception)
                {
                    // Channel exceptions rethrown by FlushFileTransfer land here and are recorded
                    // as Unspecified rather than breaking the connection.
                    StartFileTransferConditionWaitTimer();
                    UpdateCommunicationError(ConditionLocations.FileTransfer,
                        new ConditionInfo(ConditionCodes.Unspecified, ConditionLocations.FileTransfer));
                    return true;
                }
            }
            return false;
        }

        //returns true if we found a file transfer to do (so we can check again in a loop)
        private bool FlushFileTransfer(System.Data.Common.DbConnection dbConnection)
        {
            // Set only when the transfer call returns; a request dropped after an exception fires
            // no client event.
            Action<IEventAggregator> clientEvent = null;

            var transferReqDb = new Update.FileTransferRequestDb(dbConnection);
            // Requests are read for this device's serial number only, in priority order.
            var priorityFileTransfer = transferReqDb.GetTopPriority(mSerialNumber);

            if (priorityFileTransfer == null)
            {
                return false;
            }

            try
            {
                // Each call uses a new stream channel from StreamService.
                clientEvent = DeviceFileTransferrer.PerformFileTransferRequest(priorityFileTransfer, StreamService, null);

                // flush export requests instantly
                if (priorityFileTransfer.Type == FileTypes.ExportData && priorityFileTransfer.DownloadFromService)
                {
                    // Export downloads are reported complete to the service right away, with this
                    // device's serial number set on the request.
                    priorityFileTransfer.SerialNumber = mSerialNumber;
                    ServiceOperationWrapper.FaultExceptionToToolControlWrapper(()
                        => DeviceService.FileTransferComplete(priorityFileTransfer));
                }
            }
            catch (ArgumentException ex)
            {
                // These exception types mean the request cannot succeed, so they are logged and
                // fall through to deletion below.
                WriteExceptionDataToLog(ex, priorityFileTransfer);
            }
            catch (System.IO.FileNotFoundException ex)
            {
                WriteExceptionDataToLog(ex, priorityFileTransfer);
            }
            catch (System.IO.DirectoryNotFoundException ex)
            {
                WriteExceptionDataToLog(ex, priorityFileTransfer);
            }
            catch (NotImplementedException ex)
            {
                WriteExceptionDataToLog(ex, priorityFileTransfer);
            }
            catch (NotSupportedException ex)
            {
                WriteExceptionDataToLog(ex, priorityFileTransfer);
            }
            catch (CommunicationObjectFaultedException ex)
            {
                // Channel failures are rethrown and the request is kept for a later attempt.
                WriteExceptionDataToLog(ex, priorityFileTransfer, false);
                throw;
            }
            catch (UnauthorizedAccessException ex)
            {
                WriteExceptionDataToLog(ex, priorityFileTransfer, false);
                // Converted to a FileAccessDenied condition so the caller records it and starts
                // the back-off; the request is kept.
                throw new ToolControlException(new ConditionInfo(ConditionCodes.FileAccessDenied, ConditionLocations.FileTransferRequest));
            }
            catch (CommunicationObjectAbortedException ex)
            {
                WriteExceptionDataToLog(ex, priorityFileTransfer, false);
                throw;
            }
            catch (ToolControlException ex)
            {
                switch (ex.Condition.Condition)
                {
                    // These service conditions drop the request; any other condition is rethrown
                    // and the request retried after the back-off.
                    case ConditionCodes.FileNotFound:
                    case ConditionCodes.DirectoryNotFound:
                    case ConditionCodes.Unspecified:
                        Log.Write(Log.Type.ERROR, "Service threw " + ex.Message + ", deleting transfer request: " + priorityFileTransfer.LogInfo());
                        break;
                    default:
                        Log.Write(Log.Type.ERROR, "Service threw " + ex.Message + "\n Transfer request will retry later: " + priorityFileTransfer.LogInfo());
                        throw;
                }
            }
            catch (Exception ex)
            {
                Log.Write(Log.Type.ERROR, $"Unexpected exception: {ex}\n Transfer request will retry later: {priorityFileTransfer.LogInfo()}");
                // unexpected exception, exception is logged above, do not process as if service threw exception
                throw;
            }

            // if we get here then we just finished a transfer without exception
            transferReqDb.Delete(priorityFileTransfer.ID);

            // Runs after deletion, so the client event is raised only once the request is gone
            // from the table.
            clientEvent?.Invoke(mInfo.EventManager);
            return true;
        }
        private void WriteExceptionDataToLog(Exception e,
            WcfFileTransferRequest request,
            bool isDeleting = true)
        {
            // isDeleting only changes the log wording; deletion itself happens in
            // FlushFileTransfer.
            Log.Write(Log.Type.ERROR, e.Message + ", " + (isDeleting ? "deleting" : "")
                + " transfer request: " + request.LogInfo());
        }

        private void StartFileTransferConditionWaitTimer()
        {
            mFileTransferConditionWaitActive = true;
            var rando = new Random();
            // Stagger retry between ~2-5min after first condition
            var seconds = rando.Next(120, 300);
            // Random.Next excludes the upper bound, so the delay is 120 to 299 seconds; for
            // example 187 starts the timer at 187000 milliseconds.
            mFileTransferWaitTimer.Start(seconds * 1000);
            Log.Write(Log.Type.ANALYTIC, $"Starting timer for {seconds} seconds until retrying file transfer again");
        }
        private void StartPendingUpdateEventLogConditionWaitTimer()
        {
            mPendingUpdateEventLogConditionWaitActive = true;
            var rando = new Random();
            // Stagger retry between ~2-5min after first condition
            var seconds = rando.Next(120, 300);
            // Same randomized 120 to 299 second delay as the file transfer back-off.
            mPendingUpdateEventLogWaitTimer.Start(seconds * 1000);
            Log.Write(Log.Type.ANALYTIC, $"Starting timer for {seconds} seconds until retrying updates or event logs again");
        }
        private void FlushUpdatesAndEventLogsWrapConditions(System.Data.Common.DbConnection dbConnection)
        {
            // Skipped entirely while its back-off is active, leaving pending updates and event
            // logs in the database.
            if (!mPendingUpdateEventLogConditionWaitActive)
            {
                try
                {
                    var eventLogDb = new Update.EventLogDb(dbConnection, true);
                    while (true) //dont break until we have a non-empty open slot
                    {
                        //get event log first so it doesn't get incremented
                        //while we are checking pending updates / doing some later update
                        var eventBatch = eventLogDb.GetNextBatch();

                        // The loop ends only when no flushed update required a remap and the event
                        // batch is empty.
                        bool refreshEventBatch;
                        FlushPendingUpdates(dbConnection, out refreshEventBatch);

                        //if the pending updates didnt require a new event batch, move to event log.
                        if (!refreshEventBatch)
                        {
                            // When a remap occurred the batch read before it is not sent; the next
                            // iteration reads a fresh batch.
                            if (eventBatch.Count > 0)
                            {
                                // On success the batch rows are deleted, so the next iteration
                                // reads the following batch.
                                FlushEventLogBatch(eventBatch, eventLogDb);
                            }
                            else
                            {
                                UpdateCommunicationError(ConditionLocations.EventLog, new ConditionInfo(ConditionCodes.Normal, ConditionLocations.EventLog));
                                break; //everything is updated in the db, nothing left to send
                            }
                        }

                        UpdateCommunicationError(ConditionLocations.EventLog, new ConditionInfo(ConditionCodes.Normal, ConditionLocations.EventLog));
                    }
                }
                catch (CommunicationObjectFaultedException)
                {
                    // Channel failures break the connection without starting the back-off, since
                    // reconnecting clears the wait flags anyway.
                    BreakConnection();
                }
                catch (CommunicationObjectAbortedException)
                {
                    BreakConnection();
                }
                catch (ToolControlException e)
                {
                    // Any other failure starts the back-off and records the condition under
                    // EventLog, including failures from pending updates.
                    StartPendingUpdateEventLogConditionWaitTimer();
                    UpdateCommunicationError(ConditionLocations.EventLog, e.Condition);
                }
                catch (Exception e)
                {
                    StartPendingUpdateEventLogConditionWaitTimer();
                    var condition = new ConditionInfo(ConditionCodes.Unspecified, ConditionLocations.EventLog, e.Message);
                    UpdateCommunicationError(ConditionLocations.EventLog, condition);
                }
            }
        }

        private void FlushEventLogBatch(List<WcfEventLog> eventBatch, Update.EventLogDb eventDb)
        {
            try
            {
                ServiceOperationWrapper.FaultExceptionToToolControlWrapper(() =>
                {
                    // Sent as one call; partial success is not tracked.
                    DeviceService.ReportEventLog(eventBatch);
                });

                //if we made it this far, mark everything as uploaded
                eventDb.DeleteIdAndBelow(eventBatch.Max(eb => eb.ID));
            }
            catch (CommunicationObjectFaultedException ex)
            {
                // Each catch logs and rethrows so FlushUpdatesAndEventLogsWrapConditions decides
                // between breaking the connection and backing off.
                Log.Write(Log.Type.ERROR, ex.Message);
                throw;
            }
            catch (CommunicationObjectAbortedException ex)
            {
                Log.Write(Log.Type.ERROR, ex.Message);
                throw;
            }
            catch (ToolControlException ex)
            {
                Log.Write(Log.Type.ERROR, "Service threw " + ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                throw;
            }                    
        }
        
        private void OnChannelClosed(object sender, EventArgs e)
        {
            //Only display the non-quiet message, otherwise it is flooding the logs.
            if (IsConnected)
            {
                // Closed and Faulted both land here; only the transition from connected is logged.
                Log.Write("Channel closed or faulted");
                
            }
            BreakConnection();
        }

        private void OnServiceConnectionFaultedEvent(object obj)
        {
            Log.Write(Log.Type.ERROR, "Service connection faulted");
            // Raised by other components through the event aggregator; it uses the same idempotent
            // path as a channel fault.
            BreakConnection();
        }

        private void BreakConnection()
        {
            // Idempotent: repeated faults assign IsConnected only once, so timers and status
            // events are not retriggered.
            if (IsConnected)
            {
                Log.Write("Service connection broken");
                IsConnected = false;
            }
        }

        private void UpdateCommunicationError(ConditionLocations cLocation, ConditionInfo cInfo)
        {
            lock (mCommErrorLockObject)
            {
                // Remove if cleared / present
                if (mCommunicationErrors.ContainsKey(cLocation)) 
                {
                    // Normal clears a location and any other code replaces it, so only the newest
                    // condition per location is kept.
                    if (cInfo.Condition == ConditionCodes.Normal)
                    {
                        mCommunicationErrors.Remove(cLocation);
                    }
                    else
                    {
                        mCommunicationErrors[cLocation] = cInfo; // overwrite with newest condition.
                    }
                }
                else if(cInfo.Condition != ConditionCodes.Normal)
                {
                    mCommunicationErrors.Add(cLocation, cInfo);
                }
                
                // Publish status changes, but only if needed
                if (mCommunicationErrors.Count > 0)
                {
                    // The flag starts as null, so the first call publishes whichever state
                    // applies; after that, changes are published only on transitions. Example: an
                    // EventLog error publishes true, a later FileTransfer Normal publishes
                    // nothing, and EventLog Normal publishes false.
                    if (!mCommunicationErrorIsActive ?? true)
                    {
                        DeviceStatusHelper.UpdateDeviceStatusState(true, ToolStatuses.CommunicationError, 
                                                                          mInfo, mInfo.Device.ToolId.Value, false, true);
                        mCommunicationErrorIsActive = true;
                    }
                }
                else
                {
                    if (mCommunicationErrorIsActive ?? true)
                    {
                        DeviceStatusHelper.UpdateDeviceStatusState(false, ToolStatuses.CommunicationError,
                                                                          mInfo, mInfo.Device.ToolId.Value, false, true);
                        mCommunicationErrorIsActive = false;
                    }
                }
            }
        }

        /// <summary>
        /// Non-null while a diagnostics listener is registered; it enables the extra tests in
        /// ConnectToService and is passed to each monitor's start and finish.
        /// </summary>
        private Action<DiagnosticTestMonitor> mDiagnosticsCallback = null;
        private void OnServiceDiagnosticsRequested(Action<DiagnosticTestMonitor> diagnosticsCallback)
        {
            // Records whether this is the first registration, which decides whether an in-progress
            // step is replayed below.
            bool firstCallback = mDiagnosticsCallback == null;
            mDiagnosticsCallback = diagnosticsCallback;

            // A null callback ends diagnostics, and the operating mode is set back to Normal.
            if (diagnosticsCallback != null)
            {
                // If this is a diagnostics request, let the carousel know, it may have a pending carousel driven request.
                mInfo.EventManager.GetEvent<ChangeDeviceOperatingModeEvent>().Publish(DeviceOperatingModes.ServiceConnectionDiagnostics);
            }
            else
            {
                // let the carousel know to stop processing if needed.
                mInfo.EventManager.GetEvent<ChangeDeviceOperatingModeEvent>().Publish(DeviceOperatingModes.Normal);
            }

            // When connected, a pending update exists or the manager is cancelled, a status
            // message is sent and the method returns without waking the loop.
            if (IsConnected)
            {
                mDiagnosticsCallback?.Invoke(GenerateMonitor(ServiceConnectDiagnosticsVM.DiagnosticTests.Termination,
                                                            GUIStrings.ServiceConnection + " " + GUIStrings.OK));
                return;
            }
            else if(!string.IsNullOrEmpty(mSoftwareUpdatePending))
            {
                mDiagnosticsCallback?.Invoke(GenerateMonitor(ServiceConnectDiagnosticsVM.DiagnosticTests.Termination,
                                                            GUIStrings.SoftwareUpdate + " (" +
                                                            AppInfo.AppVersion + " => " + mSoftwareUpdatePending + ") " + GUIStrings.Pending));
                return;
            }
            else if (mCancel)
            {
                mDiagnosticsCallback?.Invoke(GenerateMonitor(ServiceConnectDiagnosticsVM.DiagnosticTests.Termination,
                                                            GUIStrings.ServiceConnection + " " + GUIStrings.Cancelled));
                return;
            }
            else if(firstCallback)
            {
                // A first registration during an attempt gets an in-process message followed by
                // the live step monitor.
                if (mCurrentDiagnosticsMonitor != null)
                {
                    mDiagnosticsCallback?.Invoke(GenerateMonitor(ServiceConnectDiagnosticsVM.DiagnosticTests.Termination,
                        GUIStrings.Diagnostics + " " + GUIStrings.ServiceConnection + " " + GUIStrings.InProcess));
                    mDiagnosticsCallback?.Invoke(mCurrentDiagnosticsMonitor);
                }
                else
                {
                    mDiagnosticsCallback?.Invoke(GenerateMonitor(ServiceConnectDiagnosticsVM.DiagnosticTests.Termination,
                                                            GUIStrings.Diagnostics + " " + GUIStrings.OK));
                }
            }

            // Reached only while disconnected and not cancelled, so the kick starts a new attempt
            // that runs with the diagnostic steps.
            if (mDiagnosticsCallback != null)
            {
                // diagnostic process needs to restart if not otherwise
                KickBackgroundProcess();
            }
        }

        private void KickBackgroundProcess()
        {
            lock (mLockObject)
            {
                // Pulse must be called while holding the lock; it wakes the background thread if
                // it is waiting and is otherwise lost, which the loop's pending-data check covers.
                Monitor.Pulse(mLockObject);
            }
        }
    }
}
