/*
 * Runs the toolbox's state machine. Every transition goes through StateChangeRequest, which holds
 * a lock, checks the current ToolboxStates value and then either moves to the requested state,
 * starts a related step (logging out first, shutting down, resuming queued work) or ignores the
 * request. Login, logout, securing, low-power and shutdown operations finish asynchronously and
 * report to callbacks, and those callbacks request the next state, so control loops between
 * requests and callbacks. Pending work is kept in shared fields (a waiting employee login, an
 * audit login, a diagnostics callback, a shutdown flag), and the Idle request works through them
 * in a fixed priority order. Event subscriptions and drawer monitoring are set up after hardware
 * initialization and removed on dispose, and once ShuttingDown is reached every further request is
 * ignored.
 */
using System;
using System.Collections.Generic;

using Common;
using Microsoft.Practices.Composite.Presentation.Events;
using ToolControlDevice.Hardware;
using ToolControlDevice.Hardware.BatteryStatus;
using ToolControlDevice.Hardware.CameraBoard;
using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.DrawerState;
using ToolControlDevice.Hardware.Toolbox;
using ToolControlDevice.Login;
using ToolControlGUI;
using ToolControlOperations.EventLog.Events.Device;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.StateManagers
{
    /// <summary>
    /// Members used here but not declared here, such as mShutdownCallback, mEmergencyShutdown,
    /// HardwareMonitor, BatteryMonitor, StartSession and CompleteSession, come from
    /// AbstractDeviceStateManager.
    /// </summary>
    public class ToolboxStateManager : AbstractDeviceStateManager
    {
        /// <summary>
        /// Employee waiting to log in. While it is non-null, OnLogInRequested drops further
        /// requests. An Idle request starts a login for it. It is cleared when a login completes,
        /// when a logout fails, and when diagnostics is entered from LoggedIn.
        /// </summary>
        WcfEmployee mPendingEmployeeLogIn;
        /// <summary>
        /// True when the current session began with hardware bypassed or with low batteries. It is
        /// passed to HardwareInterface.LogOut, makes a failed logout still close the session, and
        /// keeps the cameras counted as slept after login.
        /// </summary>
        bool mLoggedInWithHardwareError;
        /// <summary>
        /// Records a shutdown that arrived while the box was busy. Later Idle requests then become
        /// a shutdown. CancellingShutdown clears it only while LoggedIn and without immediate
        /// logout.
        /// </summary>
        private bool mShutdownRequested;
        /// <summary>
        /// Last successful login. StartAudit copies it to build the audit login.
        /// </summary>
        LogInCompleteData mLastLoginData;
        /// <summary>
        /// Audit login queued by StartAudit. An Idle request prefers it over a plain pending login,
        /// and a successful login clears it.
        /// </summary>
        LogInCompleteData mAuditLoginData;
        /// <summary>
        /// One-shot flag handed to HardwareInterface.LogOut and reset right after that call. It is
        /// set when an audit starts or completes and when diagnostics begins from LoggedIn.
        /// </summary>
        bool mSuppressNextLogoutAlertWarning;

        /// <summary>
        /// Stops every battery update while on battery from asking for GoingToSleep again. It is
        /// cleared by a login with full hardware and set at logout from the AC state.
        /// </summary>
        bool mCamerasSlept;

        public override bool SupportsAudit { get; } = true;

        public override bool SupportsLogout
        {
            get
            {
                // Reports false while no hardware interface is attached.
                return HardwareInterface?.SupportsLogout ?? false;
            }
            // Assignments are discarded, so the value always comes from the hardware interface.
            protected set {}
        }

        public override string LogOutMessage
        {
            get { return ToolControlSystem.LocalizedText.GUIStrings.LogoutClick; }
        }

        public override string CurrentStatus
        {
            get
            {
                // Status snapshot for diagnostics. The intensity part is empty when
                // HardwareInterface is null or is not a ToolboxHardware.
                return $"{nameof(CurrentState)}: {CurrentState}, {nameof(mShutdownRequested)}: {mShutdownRequested}, {nameof(mLoggedInWithHardwareError)}: {mLoggedInWithHardwareError}; CameraTargetIntensity: {(HardwareInterface as ToolboxHardware)?.CameraTargetIntensity}; ";
            }
        }

        protected override SoundFiles DeviceOpenNagSound
        {
            get
            {
                return SoundFiles.ToolboxOpenWarning;
            }
        }

        /// <summary>
        /// States of the toolbox state machine. CancellingShutdown is only ever a request and is
        /// never stored as the current state.
        /// </summary>
        enum ToolboxStates
        {
            Initializing,
            Idle,
            LoggingIn,
            LoggedIn,
            LoggingOut,
            ShuttingDown,
            Unsecured,
            GoingToSleep,
            CancellingShutdown,
            Diagnostics
        }

        /// <summary>
        /// Every assignment is logged with the old and new value. Some checks read mCurrentState
        /// directly and so bypass this logging.
        /// </summary>
        ToolboxStates CurrentState
        {
            get {return mCurrentState;}
            set
            {
                Log.Write($"Current State changed from {mCurrentState} to {value}");
                mCurrentState = value;
            }
        }

        /// <summary>
        /// Serializes StateChangeRequest, because callbacks and background-thread events can
        /// request states at the same time. C# lock is reentrant, so nested requests made from
        /// inside a transition (such as LoggingIn calling LogOutCommandExecute) run without
        /// deadlocking.
        /// </summary>
        readonly Object mStateLock = new Object();
        /// <summary>
        /// Set by StartSpecialDiagnosticsMode. It is invoked once with a result code and then
        /// cleared, or dropped by EndSpecialDiagnosticsMode.
        /// </summary>
        Action<ConditionCodes> mStartDiagnosticsCallback;

        ToolboxStates mCurrentState;

        /// <summary>
        /// No events are subscribed here; that happens in OnInitHardwareResultSpecific once
        /// hardware initialization has reported.
        /// </summary>
        public ToolboxStateManager(IMediator mediator, WcfDeviceParameters deviceParameters, bool testMode = false) : base(mediator, deviceParameters, true, testMode)
        {

        }

        /// <summary>
        /// Undoes the subscriptions made in OnInitHardwareResultSpecific. The cast expects
        /// HardwareInterface to be a ToolboxHardware.
        /// </summary>
        protected override void DeviceSpecificDispose()
        {
            mMediator.EventManager.GetEvent<Events.LogInStartEvent>().Unsubscribe(OnLogInRequested);
            if (((ToolboxHardware)(((IStateManager)this).HardwareInterface)).HardwareLayer.DrawerStateChangeProvider != null)
            {
                ((ToolboxHardware)(((IStateManager)this).HardwareInterface)).HardwareLayer.DrawerStateChangeProvider.DrawerStateChangedEvent -= mAutoLogoutMonitor.DrawerStateChanged;
            }
            mMediator.EventManager.GetEvent<Events.SpontaneousUnlockedEvent>().Unsubscribe(OnSpontaneousUnlockedEvent);
            (HardwareMonitor as DrawerStateMonitor)?.Dispose();
        }

        /// <summary>
        /// Shutdown goes through the state machine. It finishes at once from Idle or Unsecured, or
        /// in an emergency; otherwise it waits until Idle is requested.
        /// </summary>
        protected override void DeviceSpecificShutdown()
        {
            StateChangeRequest(ToolboxStates.ShuttingDown);
        }

        /// <summary>
        /// Returns true only when a recorded shutdown was withdrawn, which is allowed only while
        /// LoggedIn and when no immediate logout for shutdown is configured.
        /// </summary>
        protected override bool DeviceSpecificCancelShutdown()
        {
            return StateChangeRequest(ToolboxStates.CancellingShutdown);
        }

        /// <summary>
        /// Last shutdown step. The hardware result reaches mShutdownCallback through
        /// OnDeviceSpecificShutdownResult. With no hardware the callback gets false at once and is
        /// cleared so it cannot fire again.
        /// </summary>
        void CompleteShutdown(bool successfulShutdown)
        {
            Log.Write("Ready for shutdown");

            if (HardwareInterface != null)
            {
                HardwareInterface.Shutdown(mRemovePowerAtShutdown, mEmergencyShutdown, OnDeviceSpecificShutdownResult);
            }
            else
            {
                Log.Write(Log.Type.ERROR, "No hardware interface available to shutdown, returning");

                mShutdownCallback?.Invoke(false);
                mShutdownCallback = null;
            }
        }

        void OnDeviceSpecificShutdownResult(CommandResults result)
        {
            // Only CommandResults.Success counts as a successful shutdown.
            mShutdownCallback?.Invoke(result == CommandResults.Success);
        }

        /// <summary>
        /// The toolbox handler gets the first chance. The base handler runs only when
        /// HandleHardwareInitError returns false.
        /// </summary>
        public override void HandleInitializeError(ConditionInfo initError, bool isLogInAttempt, Action<ConditionCodes> resultCallback)
        {
            if (!InitErrorHandlerToolbox.HandleHardwareInitError((ToolboxHardware)HardwareInterface, isLogInAttempt, resultCallback))
            {
                base.HandleInitializeError(initError, isLogInAttempt, resultCallback);
            }
        }

        /// <summary>
        /// Runs after hardware initialization. It sets up login handling and drawer monitoring,
        /// then leaves Initializing for Unsecured or Idle.
        /// </summary>
        protected override void OnInitHardwareResultSpecific(ConditionInfo result)
        {
            bool wasUnlocked = false;

            // Clears any stale pending login so the first LogInStartEvent is accepted.
            mPendingEmployeeLogIn = null;
            // With Prism's keepSubscriberReferenceAlive set to true the subscription stays alive
            // until the Unsubscribe in DeviceSpecificDispose.
            mMediator.EventManager.GetEvent<Events.LogInStartEvent>().Subscribe(OnLogInRequested, true);

            // The monitor is created for every init result, so HardwareMonitor exists even when
            // initialization failed.
            HardwareMonitor = new DrawerStateMonitor(mMediator);
            OnPropertyChanged(nameof(HardwareMonitor));

            //note:  other error results are expected.  The ones expected on Tbs are a door-open warning, which is ok, and
            //the no lights error, because there don't happen to be door open sensors, and these Toolboxes don't always work
            //with door open sensors.
            if (result.Condition == ConditionCodes.OK || result.Condition == ConditionCodes.TBS_LOCKS_UNSECURED) 
            {
                // Only OK or TBS_LOCKS_UNSECURED set up drawer monitoring. Any other result leaves
                // wasUnlocked false, so the state goes to Idle.
                ToolboxHardware hardware = (ToolboxHardware)HardwareInterface;
                // Whether the locks were found unlocked at startup. A true value sends the box to
                // Unsecured below.
                wasUnlocked = hardware.HardwareLayer.LockStatusInterface.WasUnlockedAtStartupSticky;

                var drawerStateMonitor = (DrawerStateMonitor)HardwareMonitor;

                drawerStateMonitor.HardwareLayerInitialized(hardware.HardwareLayer);

                // When the device parameters are not locked, every drawer is marked suspect.
                if (!((IDeviceInfo)this.mMediator).DeviceParameters.Locked)
                {
                    drawerStateMonitor.MarkAllDrawersSuspect();
                }

                // Only the secured case is reported here. The unsecured case is reported by the
                // Unsecured transition itself.
                if (!wasUnlocked)
                {
                    drawerStateMonitor.ToolboxUnsecuredStateUpdated(false);
                }

                if (hardware.HardwareLayer.DrawerStateChangeProvider != null)
                {
                    hardware.HardwareLayer.DrawerStateChangeProvider.DrawerStateChangedEvent += mAutoLogoutMonitor.DrawerStateChanged;
                }

                // BackgroundThread delivery runs the handler off the publisher's thread, which is
                // one reason StateChangeRequest takes a lock.
                mMediator.EventManager.GetEvent<Events.SpontaneousUnlockedEvent>().Subscribe(OnSpontaneousUnlockedEvent,ThreadOption.BackgroundThread, true);
            }

            // The Unsecured case accepts Initializing as a source. The Idle request also starts
            // any queued work.
            if (wasUnlocked)
            {
                StateChangeRequest(ToolboxStates.Unsecured);
            }
            else
            {
                StateChangeRequest(ToolboxStates.Idle);
            }
        }

        /// <summary>
        /// Honored only from Initializing or Idle, and ignored in every other state.
        /// </summary>
        void OnSpontaneousUnlockedEvent(object obj)
        {
            StateChangeRequest(ToolboxStates.Unsecured);
            
        }

        /// <summary>
        /// On battery with the cameras still awake, this asks to sleep. The request succeeds only
        /// from Idle; otherwise mCamerasSlept stays false and the next update tries again. A null
        /// status goes straight to the base handler.
        /// </summary>
        protected override void OnBatteryStatusUpdated(BatteryControlStatus newStatus)
        {
            if (newStatus != null)
            {
                if (!newStatus.AC_Present)
                {
                    if (!mCamerasSlept)
                    {
                        StateChangeRequest(ToolboxStates.GoingToSleep);
                    }
                }
            }

            base.OnBatteryStatusUpdated(newStatus);
        }

        /// <summary>
        /// Only one login can be pending. From LoggedIn the LoggingIn request logs the current user
        /// out, and the Idle request after logout starts this employee's login. In other states the
        /// employee stays queued until Idle.
        /// </summary>
        protected void OnLogInRequested(WcfEmployee pendingEmployee)
        {
            if (mPendingEmployeeLogIn == null)
            {
                mPendingEmployeeLogIn = pendingEmployee;
                StateChangeRequest(ToolboxStates.LoggingIn);
            }
            else
            {
                //ignore login attempt if already logging in
            }
        }

        /// <summary>
        /// Callback from LogInStateManagerDb. BATTERIES_LOW still counts as a successful login.
        /// </summary>
        void OnLogInCompleted(LogInCompleteData logInData)
        {
            if (logInData.Result == ConditionCodes.OK || logInData.Result == ConditionCodes.BATTERIES_LOW)
            {
                // Example: HardwareBypassed false and Result BATTERIES_LOW gives true;
                // HardwareBypassed false and Result OK gives false.
                mLoggedInWithHardwareError = logInData.HardwareBypassed || logInData.Result == ConditionCodes.BATTERIES_LOW;
                // Cameras count as awake again only after a login with full hardware.
                if (!mLoggedInWithHardwareError)
                {
                    mCamerasSlept = false;
                }

                mLastLoginData = logInData; //keep this for audit purposes
                // Clearing the audit data stops the next Idle request from running the audit login
                // again.
                mPendingEmployeeLogIn = null;
                mAuditLoginData = null;

                // Must run before the audit is launched so the state is LoggedIn and the session
                // is open.
                StartToolboxSession(logInData);
                if (logInData.AuditMode)
                {
                    // Audit start: toggles the tool list view, saves an audit-start event, plays
                    // the start tone, and launches ToolboxAuditManager, which reports back to
                    // OnAuditCompleted.
                    ToolListManager.ToggleCurrentUserAllUsersCommand.Execute(null);

                    var auditStartEvent = AuditLogBuilder.Started(mMediator.EventInfo);
                    ((IDeviceInfo)this.mMediator).SaveEventLogToDatabase(auditStartEvent);

                    mMediator.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.AuditBeginTone));

                    new ToolboxAuditManager(mMediator, OnAuditCompleted).Launch();
                }
            }
            else
            {
                //login request was already rejected in mediator, so back to idle
                mPendingEmployeeLogIn = null;
                // The Idle request may at once start other queued work, such as a shutdown or
                // diagnostics.
                StateChangeRequest(ToolboxStates.Idle);
            }
        }

        /// <summary>
        /// LoggedIn is reachable only from LoggingIn or LoggingOut, so any other state throws here.
        /// </summary>
        void StartToolboxSession(LogInCompleteData logInData)
        {
            if (StateChangeRequest(ToolboxStates.LoggedIn))
            {
                StartSession(logInData);
            }
            else
            {
                throw new Exception("unexpected failure, StartSession() statechangerequest failed");
            }
        }

        /// <summary>
        /// Callback from HardwareInterface.LogOut. The timestamp is taken first so the archived
        /// images and the session end share one time.
        /// </summary>
        void OnLogOutCompleted(CommandResults result, object logOutData)
        {
            var sessionEndTimeStamp = DateTime.UtcNow;

            ToolboxLogoutData logOutDetails = logOutData as ToolboxLogoutData;
            if (logOutDetails != null)
            {
                if (logOutDetails.ImageSet != null)
                {
                    CameraCalibrationData calibrationData;
                    // The first calibration entry is used if one exists; otherwise null goes to
                    // the image saver.
                    List<CameraCalibrationData> dataList = ((ToolboxHardware)HardwareInterface).HardwareLayer.CameraCalibrationDataSet;
                    if (dataList != null && dataList.Count > 0)
                    {
                        calibrationData = dataList[0];
                    }
                    else
                    {
                        calibrationData = null;
                    }
                    var savedImageCount = ArchiveImageSaver.SaveImageSet(logOutDetails.ImageSet, mMediator, sessionEndTimeStamp, calibrationData);

                    Log.Write(string.Format("Saved {0} archive images", savedImageCount));
                }
                else
                {
                    Log.Write(Log.Type.ERROR, "No image set to save");
                }
            }

            // Success closes the session and requests Idle. Idle then handles a recorded shutdown,
            // an audit login, diagnostics or a pending login, in that order.
            if (result == CommandResults.Success)
            {
                CompleteSession(sessionEndTimeStamp, true);
                StateChangeRequest(ToolboxStates.Idle);
            }
            else
            {
                // Drops the pending login on failure so it is not started later.
                mPendingEmployeeLogIn = null;

                // A session begun with a hardware error is closed anyway so the box is not stuck
                // in LoggedIn.
                if (mLoggedInWithHardwareError)
                {
                    //Log out failed, but session was never officially completed. accept error and return to idle
                    mLoggedInWithHardwareError = false;
                    CompleteSession(sessionEndTimeStamp, false);
                    StateChangeRequest(ToolboxStates.Idle);
                }
                else
                {
                    Log.Write(result);
                    // LoggingOut may return to LoggedIn, which keeps the session open.
                    StateChangeRequest(ToolboxStates.LoggedIn);

                    // A diagnostics request waiting on this logout is answered with
                    // VERSION_MISMATCH and cleared.
                    if (mStartDiagnosticsCallback != null)
                    {
                        mStartDiagnosticsCallback?.Invoke(ConditionCodes.VERSION_MISMATCH);
                        mStartDiagnosticsCallback = null;
                    }
                }
            }
        }

        /// <summary>
        /// Ignored unless the current state is LoggedIn.
        /// </summary>
        protected override void LogOutCommandExecute()
        {
            StateChangeRequest(ToolboxStates.LoggingOut);
        }

        /// <summary>
        /// Returns true only where a case sets stateChange. Some paths change CurrentState yet
        /// return false. Example: Idle requested with mPendingEmployeeLogIn set makes the state
        /// LoggingIn and returns false.
        /// </summary>
        bool StateChangeRequest(ToolboxStates newState)
        {
            bool stateChange = false;

            lock (mStateLock)
            {
                if (CurrentState != ToolboxStates.ShuttingDown) //ignore all state change requests once shutting down
                {
                    switch (newState)
                    {
                        case ToolboxStates.LoggingIn:
                            // From Idle the login starts with the pending employee.
                            if (CurrentState == ToolboxStates.Idle)
                            {
                                CurrentState = ToolboxStates.LoggingIn;
                                new LogInStateManagerDb(mMediator, HardwareInterface).StartLogIn(mPendingEmployeeLogIn, OnLogInCompleted);
                                stateChange = true;
                            }
                            else if (CurrentState == ToolboxStates.LoggedIn)
                            {
                                // This nested request re-enters the lock. The pending employee
                                // logs in when Idle is reached after the logout.
                                Log.Write("Logging out current user to allow new user to log in");
                                LogOutCommandExecute();
                            }
                            break;
                        case ToolboxStates.ShuttingDown:
                            // These states can shut down at once. Otherwise the first request only
                            // records the shutdown, and repeats are ignored.
                            if (CurrentState == ToolboxStates.Idle ||
                                CurrentState == ToolboxStates.Unsecured ||
                                (CurrentState == ToolboxStates.LoggingOut && mDoNotWaitForLogoutDuringShutdown))
                            {
                                CurrentState = ToolboxStates.ShuttingDown;
                                CompleteShutdown(true);
                            }
                            else if(!mShutdownRequested)
                            {
                                mShutdownRequested = true;
                                // An emergency shuts down from any state without logging anyone
                                // out.
                                if (mEmergencyShutdown)
                                {
                                    CurrentState = ToolboxStates.ShuttingDown;
                                    CompleteShutdown(false);
                                }
                                else if (CurrentState == ToolboxStates.LoggedIn && mImmediateLogoutForShutdown)
                                {
                                    Log.Write("Logging out current user to allow shutdown");
                                    LogOutCommandExecute();
                                }
                                else
                                {
                                    // A later Idle request sees mShutdownRequested and finishes
                                    // the shutdown.
                                    Log.Write("Shutdown requested, waiting until state returns to idle");
                                }
                            }
                            break;

                        case ToolboxStates.LoggedIn:
                            // LoggingIn leads here after a successful login, and LoggingOut leads
                            // here after a failed logout.
                            if (CurrentState == ToolboxStates.LoggingIn || CurrentState == ToolboxStates.LoggingOut)
                            {
                                CurrentState = ToolboxStates.LoggedIn;
                                stateChange = true;
                            }
                            break;
                        case ToolboxStates.LoggingOut:
                            // StartLogOutProcess sets LoggingOut itself.
                            if (CurrentState == ToolboxStates.LoggedIn)
                            {
                                stateChange = true;
                                StartLogOutProcess();
                            }
                            break;
                        case ToolboxStates.Idle:
                            // Priority order: shutdown, audit login, diagnostics, pending employee
                            // login, plain Idle. Only plain Idle sets stateChange.
                            if (mShutdownRequested)
                            {
                                CurrentState = ToolboxStates.ShuttingDown;
                                CompleteShutdown(true);
                            }
                            else if (mAuditLoginData != null)
                            {
                                CurrentState = ToolboxStates.LoggingIn;
                                // The audit copy has AuditMode true, so OnLogInCompleted launches
                                // the audit.
                                new LogInStateManagerDb(mMediator, HardwareInterface).StartLogIn(mAuditLoginData, OnLogInCompleted);
                            }
                            else if (mStartDiagnosticsCallback != null)
                            {
                                CurrentState = ToolboxStates.Diagnostics;
                                mStartDiagnosticsCallback?.Invoke(ConditionCodes.OK);
                                mStartDiagnosticsCallback = null;
                            }
                            else if (mPendingEmployeeLogIn != null)
                            {
                                CurrentState = ToolboxStates.LoggingIn;
                                new LogInStateManagerDb(mMediator, HardwareInterface).StartLogIn(mPendingEmployeeLogIn, OnLogInCompleted);
                            }
                            else
                            {
                                CurrentState = ToolboxStates.Idle;
                                stateChange = true;
                                // Checked only on plain Idle, which is also the only state where
                                // SafeToStartUpdateRestart allows an update restart.
                                OnSoftwareUpdatePending(mSoftwareUpdatePending);
                            }
                            break;
                        case ToolboxStates.Unsecured:
                            if (CurrentState == ToolboxStates.Initializing || CurrentState == ToolboxStates.Idle)
                            {//allow unsecured state only from idle or initializing
                                // The true request is published on entry to Unsecured, and the
                                // matching false request is published when securing succeeds.
                                mMediator.EventManager.GetEvent<Events.LogInScanRouteRequestEvent>().Publish(new LogInScanRouteRequest(true, "unsecured state block", "ToolboxStateManager", null));
                                CurrentState = ToolboxStates.Unsecured;
                                stateChange = true;
                                if (HardwareMonitor != null)
                                {
                                    ((DrawerStateMonitor)HardwareMonitor).ToolboxUnsecuredStateUpdated(true);
                                }
                                // Securing runs asynchronously, and its result arrives at
                                // OnUnlockedRecoveryResult.
                                HardwareInterface.SecureHardware(OnUnlockedRecoveryResult);
                            }
                            break;
                        case ToolboxStates.GoingToSleep:
                            // mCamerasSlept is set before switching so battery updates stop
                            // asking. The switch returns to Idle whatever its result.
                            if (CurrentState == ToolboxStates.Idle)
                            {
                                mCamerasSlept = true;
                                CurrentState = ToolboxStates.GoingToSleep;
                                ((ToolboxHardware)HardwareInterface).SwitchFromIdleToLowPower(OnLowPowerSwitchCompleted);
                            }
                            break;
                        case ToolboxStates.CancellingShutdown:
                            // A recorded shutdown can be withdrawn only while LoggedIn. Otherwise
                            // the request has no effect.
                            if (mShutdownRequested && !mImmediateLogoutForShutdown && mCurrentState == ToolboxStates.LoggedIn)
                            {
                                mShutdownRequested = false;
                                stateChange = true;
                            }
                            break;
                        case ToolboxStates.Diagnostics:
                            // From Idle the callback is answered OK at once.
                            if (CurrentState == ToolboxStates.Idle)
                            {
                                stateChange = true;
                                CurrentState = ToolboxStates.Diagnostics;

                                mStartDiagnosticsCallback?.Invoke(ConditionCodes.OK);
                                mStartDiagnosticsCallback = null;
                            }
                            else if (CurrentState == ToolboxStates.LoggedIn)
                            {
                                // From LoggedIn, queued logins are cleared so the Idle request
                                // after logout reaches the diagnostics branch. The callback stays
                                // set until then.
                                stateChange = true;
                                mAuditLoginData = null;
                                mPendingEmployeeLogIn = null;
                                mSuppressNextLogoutAlertWarning = true;
                                StartLogOutProcess();
                            }
                            else
                            {
                                // Every other state rejects diagnostics, and the callback is
                                // answered and cleared.
                                Log.Write($"Current state of {mCurrentState} does not support transition to diagnostics");
                                stateChange = false;

                                mStartDiagnosticsCallback?.Invoke(ConditionCodes.OPERATION_REJECTED_DIAGNOSTICS);
                                mStartDiagnosticsCallback = null;
                            }
                            break;
                    }
                }
                else
                {
                    // Once ShuttingDown, nothing leaves it.
                    Log.Write($"Requested state change to {newState} ignored because current state is shutting down");
                }
            }// end lock

            return stateChange;
        }

        /// <summary>
        /// Called only from inside StateChangeRequest, so it runs under mStateLock.
        /// </summary>
        void StartLogOutProcess()
        {
            CurrentState = ToolboxStates.LoggingOut;

            // Example: AC_Present false with no pending login gives true. A null monitor or status
            // gives false, because null is not equal to false.
            bool cameraSleep = BatteryMonitor?.Status?.AC_Present == false && mPendingEmployeeLogIn == null;

            mCamerasSlept = cameraSleep;
            HardwareInterface.LogOut(cameraSleep, mLoggedInWithHardwareError, HardwareMonitor, OnLogOutCompleted, mSuppressNextLogoutAlertWarning);
            // One-shot, so only this logout is affected.
            mSuppressNextLogoutAlertWarning = false;
        }

        /// <summary>
        /// The result is not checked. Requesting Idle leaves GoingToSleep and starts any queued
        /// work.
        /// </summary>
        void OnLowPowerSwitchCompleted(ConditionCodes result)
        {
            StateChangeRequest(ToolboxStates.Idle);
        }

        /// <summary>
        /// On OK the login block is lifted, the monitor is told the box is secured, and the state
        /// goes to Idle. Any other result leaves the box in Unsecured.
        /// </summary>
        private void OnUnlockedRecoveryResult(ConditionCodes result)
        {
            if (result == ConditionCodes.OK)
            {
                mMediator.EventManager.GetEvent<Events.LogInScanRouteRequestEvent>().Publish(new LogInScanRouteRequest(false, "unsecured state block", "ToolboxStateManager", null));
                if (HardwareMonitor != null)
                {
                    ((DrawerStateMonitor)HardwareMonitor).ToolboxUnsecuredStateUpdated(false);
                }
                StateChangeRequest(ToolboxStates.Idle);
            }
            else
            {
                Log.Write(Log.Type.WARNING, "!!! Not expecting a return besides success here.");   }
        }

        /// <summary>
        /// Returns a code right away, but the audit runs asynchronously. With a user logged in, the
        /// LoggingIn request logs them out, and after a successful logout the Idle request starts
        /// the login from mAuditLoginData.
        /// </summary>
        public override ConditionCodes StartAudit()
        {
            var toolboxHardware = (ToolboxHardware)HardwareInterface;
            // A logout already under way rejects the audit.
            if (toolboxHardware.LogOutPending)
            {
                return ConditionCodes.OPERATION_REJECTED_IN_PROGRESS;
            }
            else if (!toolboxHardware.HardwareLayer.SupportsSetSystemMode)
            {
                return ConditionCodes.AUDIT_NOT_SUPPORTED;
            }
            else if (mLastLoginData == null)
            {
                return ConditionCodes.AuditNotLoggedInError;
            }
            else
            {
                // The audit reuses the previous login, so mLastLoginData is non-null here.
                mAuditLoginData = mLastLoginData.Copy();
                mAuditLoginData.AuditMode = true;
                mSuppressNextLogoutAlertWarning = true;

                mPendingEmployeeLogIn = mLastLoginData.Employee;
                StateChangeRequest(ToolboxStates.LoggingIn);
                return ConditionCodes.OK;
            }
        }

        /// <summary>
        /// Called by ToolboxAuditManager. The end event and sound happen only on success, but the
        /// logout always follows.
        /// </summary>
        private void OnAuditCompleted(bool success)
        {
            if (success)
            {
                var auditEndEvent = AuditLogBuilder.Completed(mMediator.EventInfo);
                ((IDeviceInfo)this.mMediator).SaveEventLogToDatabase(auditEndEvent);

                mMediator.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.AuditCompleteDing));
            }

            mSuppressNextLogoutAlertWarning = true; //already played a sound that the audit completed

            LogOutCommandExecute();
        }

        /// <summary>
        /// An update restart also requires the box to be Idle.
        /// </summary>
        protected override bool SafeToStartUpdateRestart()
        {
            return base.SafeToStartUpdateRestart() && CurrentState == ToolboxStates.Idle;
        }

        /// <summary>
        /// The callback must be stored first, because the transition invokes it. From LoggedIn it
        /// is answered after the logout.
        /// </summary>
        public override void StartSpecialDiagnosticsMode(Action<ConditionCodes> callback)
        {
            mStartDiagnosticsCallback = callback;
            StateChangeRequest(ToolboxStates.Diagnostics);
        }

        /// <summary>
        /// The callback is cleared under the lock so a transition in progress cannot invoke it
        /// afterwards. Leaving Diagnostics goes through the Idle request.
        /// </summary>
        public override void EndSpecialDiagnosticsMode()
        {
            lock (mStateLock)
            {
                mStartDiagnosticsCallback = null;
            }
        
            if (mCurrentState == ToolboxStates.Diagnostics)
            {
                StateChangeRequest(ToolboxStates.Idle);
            }
        }

        /// <summary>
        /// Session records during diagnostics use the mediator's current employee. Outside
        /// Diagnostics it throws INVALID_REQUEST.
        /// </summary>
        public override void StartSessionDuringDiagnostics(string logMessage)
        {
            if (mCurrentState == ToolboxStates.Diagnostics)
            {
                mMediator.StartSession(new LogInCompleteData { Employee=mMediator.CurrentEmployee, Result = ConditionCodes.OK, SpecialLogData = logMessage });
            }
            else
            {
                throw new ToolControlException(new ConditionInfo(ConditionCodes.INVALID_REQUEST, ConditionLocations.ToolboxStateManagerStartSessionDuringDiagnostics, "not in diagnostics mode"));
            }
        }

        /// <summary>
        /// Closes the diagnostics session with the given time. Outside Diagnostics it throws
        /// INVALID_REQUEST.
        /// </summary>
        public override void EndSessionDuringDiagnostics(DateTime timeStamp)
        {
            if (mCurrentState == ToolboxStates.Diagnostics)
            {
                mMediator.EndSession(timeStamp, true);
            }
            else
            {
                throw new ToolControlException(new ConditionInfo(ConditionCodes.INVALID_REQUEST, ConditionLocations.ToolboxStateManagerEndSessionDuringDiagnostics, "not in diagnostics mode"));
            }
        }

        /// <summary>
        /// Only the state is reset. The pending login, audit, shutdown and diagnostics fields keep
        /// their values.
        /// </summary>
        protected override void ResetStateMachineToInitialize()
        {
            CurrentState = ToolboxStates.Initializing;
        }
    }
}
