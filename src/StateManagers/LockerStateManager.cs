/*
 * Runs the session state machine for a locker: login, an open session, audits, diagnostics and
 * shutdown. All state moves go through StateChangeRequest, which takes a lock and accepts or
 * refuses each move based on the current state and on pending shutdown or diagnostics requests.
 * Event subscriptions and hardware results (login results, RFID ready-for-logout, audit
 * completion, door status) call into it. Every session end goes back through Idle. Idle is where a
 * deferred shutdown or a deferred diagnostics start is finally carried out.
 */
using System;
using System.Linq;
using ToolControlGUI;
using ToolControlDevice.Hardware.Commands;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using ToolControlOperations.EventLog.Events;
using ToolControlDevice.Login;
using ToolControlDevice.Hardware.Locker;
using ToolControlDevice.Hardware.DoorStatus;
using ToolControlGUI.Shared;
using ToolControlSystem.LocalizedText;
using ToolControlDevice.Hardware.Locker.UserControls;
using static ToolControlSystem.Enums.ConditionCodes;

namespace ToolControlDevice.StateManagers
{
    public class LockerStateManager : AbstractDeviceStateManager
    {
        /// <summary>
        /// The machine starts in Initializing. It moves to Idle once hardware init reports back.
        /// ShuttingDown is terminal: StateChangeRequest ignores every request once it is reached.
        /// </summary>
        private enum LockerStates
        {
            // State constants 
            Initializing, Idle, LoggingIn, LoggedIn,
            ShuttingDown, CancellingShutdown, DoorClosedWaitingForAuditComplete,
            Diagnostics
        }

        /// <summary>
        /// Guards the transition logic in StateChangeRequest and the clearing of the diagnostics
        /// callback. C# locks are re-entrant, so the nested StateChangeRequest calls made from
        /// inside the lock (via CompleteLockerSession) do not deadlock.
        /// </summary>
        private readonly object mStateLock = new object();

        /// <summary>
        /// Also raises a change for LogOutMessage, because that text is derived from this flag.
        /// Both events fire only when the value actually changes.
        /// </summary>
        public override bool SupportsLogout { get { return mSupportsLogout; } protected set { if (mSupportsLogout != value) { mSupportsLogout = value; OnPropertyChanged("SupportsLogout"); OnPropertyChanged("LogOutMessage"); } } }
        public override string LogOutMessage { get { return SupportsLogout ? GUIStrings.LogoutClick : GUIStrings.LogoutCloseDoor; } }
        private bool mSupportsLogout = false;
        /// <summary>
        /// Volatile because the RFID logout callback reads it outside mStateLock while the audit
        /// completion callback writes it.
        /// </summary>
        private volatile bool mAuditActive = false;
        private LockerStates mCurrentState = LockerStates.Initializing;
        /// <summary>
        /// Produces text such as "CurrentState: Idle, mShutdownRequested: False, SupportsLogout:
        /// False".
        /// </summary>
        public override string CurrentStatus { get { return string.Format("{0}: {1}, {2}: {3}, {4}: {5}", nameof(CurrentState), CurrentState, nameof(mShutdownRequested), mShutdownRequested, nameof(SupportsLogout), mSupportsLogout); } }

        protected override SoundFiles DeviceOpenNagSound { get { return SoundFiles.DoorOpenNeedingLogout; } }

        private LockerStates CurrentState
        {
            get { return mCurrentState; }
            // Logs every assignment, including same-value assignments such as Idle to Idle.
            set
            {
                Common.Log.Write(string.Format("Current State changed from {0} to {1}", mCurrentState, value));
                mCurrentState = value;
            }
        }

        /// <summary>
        /// Set when shutdown is asked for while a session is active. The next move to Idle turns it
        /// into an actual shutdown, and CancellingShutdown clears it.
        /// </summary>
        private bool mShutdownRequested = false;

        /// <summary>
        /// Holds a pending diagnostics start request. It is consumed, invoked once and then nulled,
        /// either immediately from Idle or on the next return to Idle.
        /// </summary>
        private Action<ConditionCodes> mStartDiagnosticsCallback;

        public LockerStateManager(IMediator mediator, WcfDeviceParameters deviceParameters) : base(mediator, deviceParameters, true, false)
        {
        }

        protected override void DeviceSpecificDispose()
        {
            // Undoes the subscriptions made in OnInitHardwareResultSpecific.
            mMediator.EventManager.GetEvent<Events.LogInStartEvent>().Unsubscribe(OnLogInRequested);
            mMediator.EventManager.GetEvent<Events.RfidHardwareReadyForLogout>().Unsubscribe(OnRfidHardwareReadyForLogout);

            HardwareMonitorSmall?.Dispose();

            // Mirrors the conditional hookup in OnInitHardwareResultSpecific, so the handler is
            // removed only when a door status interface exists.
            if (((LockerHardware)HardwareInterface).HardwareLayer.DoorStatusInterface != null)
                ((LockerHardware)HardwareInterface).HardwareLayer.DoorStatusInterface.DoorStatusUpdated -= mAutoLogoutMonitor.DoorStatusUpdatedEvent;
        }

        protected override void DeviceSpecificShutdown()
        {
            // The return value is ignored, because the ShuttingDown branch never reports success
            // even when shutdown starts.
            StateChangeRequest(LockerStates.ShuttingDown);
        }

        protected override bool DeviceSpecificCancelShutdown()
        {
            // Succeeds only if a deferred shutdown was pending. It clears the flag without
            // changing CurrentState, and it fails once ShuttingDown has been reached.
            return StateChangeRequest(LockerStates.CancellingShutdown);
        }

        protected override void ResetStateMachineToInitialize()
        {
            CurrentState = LockerStates.Initializing;
        }

        private void CompleteShutdown()
        {
            Common.Log.Write("Ready for shutdown");

            if (HardwareInterface != null)
            {
                // The result arrives asynchronously in OnHardwareInterfaceShutdownResult, which
                // forwards it to the stored shutdown callback.
                HardwareInterface.Shutdown(mRemovePowerAtShutdown, mEmergencyShutdown, OnHardwareInterfaceShutdownResult);
            }
            else
            {
                Common.Log.Write(Common.Log.Type.Error, "No hardware interface available to shutdown, returning");
                if (mShutdownCallback != null)
                {
                    // Without hardware the shutdown is reported as failed. The callback is nulled
                    // so it is invoked at most once.
                    mShutdownCallback(false);
                    mShutdownCallback = null;
                }
            }
        }

        private void OnHardwareInterfaceShutdownResult(CommandResults result)
        {
            if (mShutdownCallback != null)
            {
                // Maps the hardware command result to a bool. Only CommandResults.Success counts
                // as true.
                mShutdownCallback(result == CommandResults.Success);
                mShutdownCallback = null;
            }
        }

        protected override void OnInitHardwareResultSpecific(ConditionInfo result)
        {
            // Login requests are accepted only after hardware init has reported, because
            // OnLogInRequested needs the machine to be in Idle.
            mMediator.EventManager.GetEvent<Events.LogInStartEvent>().Subscribe(OnLogInRequested, true);
            HardwareMonitorSmall = new Hardware.Locker.DoorStateMonitor(mMediator);
            OnPropertyChanged("HardwareMonitorSmall");

            mMediator.EventManager.GetEvent<Events.RfidHardwareReadyForLogout>().Subscribe(OnRfidHardwareReadyForLogout, true);

            // Moves to Idle whatever the init result is, so a failed init still leaves the device
            // accepting requests. Only the door monitoring below depends on Success.
            StateChangeRequest(LockerStates.Idle);

            if (result.Condition == Success)
            {
                ((DoorStateMonitor)HardwareMonitorSmall).HardwareLayerInitialized(((LockerHardware)HardwareInterface).HardwareLayer);
                // The door status interface may be null. In that case the auto-logout monitor
                // never receives door events.
                if (((LockerHardware)HardwareInterface).HardwareLayer.DoorStatusInterface != null)
                    ((LockerHardware)HardwareInterface).HardwareLayer.DoorStatusInterface.DoorStatusUpdated += mAutoLogoutMonitor.DoorStatusUpdatedEvent;
            }
        }


        private bool StateChangeRequest(LockerStates newState)
        {
            bool success = false;
            lock (mStateLock)
            {
                // Checks the field directly rather than the logging property. Once ShuttingDown is
                // reached, every request, including Idle and CancellingShutdown, is logged and
                // refused.
                if (mCurrentState != LockerStates.ShuttingDown)
                {
                    switch (newState)
                    {
                        case LockerStates.LoggingIn:
                            if (CurrentState == LockerStates.Idle)
                            {
                                CurrentState = LockerStates.LoggingIn;
                                success = true;
                            }
                            break;
                        case LockerStates.ShuttingDown:
                            // From Idle, shutdown starts at once. Otherwise only the first request
                            // acts, and repeats are ignored while the flag is set.
                            if (CurrentState == LockerStates.Idle)
                            {
                                CurrentState = LockerStates.ShuttingDown;
                                CompleteShutdown();
                            }
                            else if (!mShutdownRequested)
                            {
                                mShutdownRequested = true;
                                if (SupportsLogout && mImmediateLogoutForShutdown)
                                {
                                    Common.Log.Write("Logging out current user to allow shutdown");
                                    // Logs the user out now. That path ends in
                                    // StateChangeRequest(Idle), which sees mShutdownRequested and
                                    // calls CompleteShutdown from inside this same lock.
                                    LogOutCommandExecute();
                                }
                                else if (mEmergencyShutdown)
                                {
                                    CurrentState = LockerStates.ShuttingDown;
                                    CompleteShutdown();
                                }
                                else
                                {
                                    // Nothing happens yet. The next transition to Idle, normally
                                    // at session end, carries out the shutdown.
                                    Common.Log.Write("Shutdown requested, waiting until state returns to idle");
                                }
                            }
                            break;
                        case LockerStates.LoggedIn:
                            // Only valid straight after LoggingIn. StartLockerSession throws if
                            // this is refused.
                            if (CurrentState == LockerStates.LoggingIn)
                            {
                                CurrentState = LockerStates.LoggedIn;
                                success = true;
                            }
                            break;
                        case LockerStates.Idle:
                            // Idle is accepted from any state. A pending shutdown takes priority
                            // over a pending diagnostics request, and both replace the plain Idle
                            // state. In those cases success stays false.
                            if (mShutdownRequested)
                            {
                                CurrentState = LockerStates.ShuttingDown;
                                CompleteShutdown();
                            }
                            else if (mStartDiagnosticsCallback != null)
                            {
                                CurrentState = LockerStates.Diagnostics;
                                mStartDiagnosticsCallback(ConditionCodes.Success);
                                mStartDiagnosticsCallback = null;
                            }
                            else
                            {
                                CurrentState = LockerStates.Idle;
                                success = true;
                                // Re-announces any pending software update each time the machine
                                // truly settles in Idle.
                                OnSoftwareUpdatePending(mSoftwareUpdatePending);
                            }
                            break;
                        case LockerStates.CancellingShutdown:
                            // Does not touch CurrentState. A shutdown that was deferred while
                            // logged in is simply forgotten, and the session continues.
                            if (mShutdownRequested)
                            {
                                mShutdownRequested = false;
                                success = true;
                            }
                            break;
                        case LockerStates.DoorClosedWaitingForAuditComplete:
                            // Only reachable from LoggedIn. This parks the session until
                            // OnAuditCompleted ends it.
                            if (CurrentState == LockerStates.LoggedIn)
                            {
                                CurrentState = LockerStates.DoorClosedWaitingForAuditComplete;
                                success = true;
                            }
                            break;
                        case LockerStates.Diagnostics:
                            if (CurrentState == LockerStates.Idle)
                            {
                                CurrentState = LockerStates.Diagnostics;
                                mStartDiagnosticsCallback?.Invoke(ConditionCodes.Success);
                                mStartDiagnosticsCallback = null;
                                success = true;
                            }
                            else if (CurrentState == LockerStates.LoggedIn)
                            {
                                if (SupportsLogout)
                                    CompleteLockerSession();
                                else
                                    break;
                            }
                            else
                            {
                                Common.Log.Write($"Current state of {mCurrentState} does not support transition to diagnostics");
                                success = false;
                                // Any other state fails the request at once, for example LoggingIn
                                // or DoorClosedWaitingForAuditComplete.
                                mStartDiagnosticsCallback?.Invoke(ConditionCodes.LockerDiagnosticsStartupFailed);
                                mStartDiagnosticsCallback = null;
                            }
                            break;

                        case LockerStates.Initializing:
                            // nothing to do here
                            break;
                    }
                }
                else
                {
                    Common.Log.Write($"Requested state change to {newState} ignored because current state is shutting down");
                }
            }
            return success;
        }

        protected void OnLogInRequested(WcfEmployee pendingEmployee)
        {
            // A null employee is only logged. The state is not touched, so the machine stays in
            // Idle.
            if (pendingEmployee != null)
            {
                // The login is started only if the machine was Idle. Concurrent or repeated
                // requests are dropped while one is in progress.
                if (StateChangeRequest(LockerStates.LoggingIn))
                {
                    new LogInStateManagerDb(mMediator, HardwareInterface).StartLogIn(pendingEmployee, OnLogInCompleted);
                }
            }
            else
            {
                Common.Log.Write(Common.Log.Type.Warning, "Pending employee login request is null.");
            }
        }

        private void OnDoorNotOpenedAtLoginResolveResult(LogInCompleteData logInData, ToolControlSystem.Enums.ConditionCodes result)
        {
            // Re-runs the normal completion path with the resolved condition code. A Success from
            // the resolver therefore starts a session as usual.
            logInData.Result = result;
            OnLogInCompleted(logInData);
        }

        private void OnLogInCompleted(LogInCompleteData logInData)
        {
            // Every non-success result returns to Idle, including codes without a sound case. The
            // one exception is the door-not-opened case, which returns early.
            bool returnToIdleState = true;

            switch (logInData.Result)
            {
                case ConditionCodes.Success:
                    returnToIdleState = false;
                    // The session supports explicit logout only when login bypassed the hardware.
                    // Otherwise it ends through the RFID/door path.
                    SupportsLogout = logInData.HardwareBypassed;
                    StartLockerSession(logInData);
                    break;
                case ConditionCodes.LockerDoorOpenedAtLoginError:
                    // The machine stays in LoggingIn while the resolver view is open. Its callback
                    // continues in OnDoorNotOpenedAtLoginResolveResult.
                    new LockerResolveDoorNotOpenedVM(mMediator, (LockerHardware)HardwareInterface, (DoorStateMonitor)HardwareMonitorSmall, x => OnDoorNotOpenedAtLoginResolveResult(logInData, x)).Launch();
                    return;
                case ConditionCodes.NotAuthorizedToOpenError:
                    mMediator.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.DsAccessDenied));
                    break;
                case ConditionCodes.AccessSuspended:
                    mMediator.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.DsAccessSuspended));
                    break;
                case ConditionCodes.NfcReadError:
                    mMediator.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.DsBadReadTryAgain));
                    break;
                case ConditionCodes.EmployeeDeactivated:
                    mMediator.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.DsAccessDeactivated));
                    break;
                case ConditionCodes.FirearmRestricted:
                    mMediator.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.DsFirearmRestricted));
                    break;
            }

            if (returnToIdleState)
            {
                StateChangeRequest(LockerStates.Idle);
            }
        }

        private void OnRfidHardwareReadyForLogout(bool hadToolUpdates)
        {
            // With no audit running, the session ends at once. During an audit it is parked, and
            // OnAuditCompleted finishes it.
            if (mAuditActive == false)
                // normal case
                CompleteLockerSession();
            else
            {
                StateChangeRequest(LockerStates.DoorClosedWaitingForAuditComplete);
            }
        }

        private void StartLockerSession(LogInCompleteData logInData)
        {
            // start our transaction
            if (StateChangeRequest(LockerStates.LoggedIn))
            {
                StartSession(logInData);
            }
            else
            {
                // Reached if the state was no longer LoggingIn, for example because shutdown had
                // begun.
                throw new System.Exception("unexpected failure, StartSession() statechangerequest failed");
            }
        }

        protected override void LogOutCommandExecute()
        {
            // A no-op for sessions without logout support. Those sessions end only through the
            // RFID ready-for-logout event.
            if (SupportsLogout)
                CompleteLockerSession();
        }
        private void CompleteLockerSession()
        {
            // Must be read before SupportsLogout is cleared. For example, a hardware-bypassed
            // session has SupportsLogout true, which gives false here.
            bool allUsersBypassActive = !SupportsLogout;
            SupportsLogout = false;
            CompleteSession(DateTime.UtcNow, allUsersBypassActive);
            // Returning to Idle is also what triggers any deferred shutdown or diagnostics start.
            StateChangeRequest(LockerStates.Idle);
        }

        protected override bool SafeToStartUpdateRestart()
        {
            // Update restarts are allowed only outside any session, audit wait or diagnostics.
            return base.SafeToStartUpdateRestart() && CurrentState == LockerStates.Idle;
        }

        // *************************************************
        //  audit functions

        public override ConditionCodes StartAudit()
        {
            // An audit requires a login-capable locker and an open session. Both are checked
            // before any side effect.
            if (HardwareInterface.SupportsLogin == false)
                return ConditionCodes.LockerNoSupportedForAuditError;
            else if (mCurrentState != LockerStates.LoggedIn)
                return ConditionCodes.AuditNotLoggedInError;

            // Set before launching the audit manager, so an RFID logout event arriving during the
            // audit parks the session instead of ending it.
            mAuditActive = true;
            // toggle to all tools showing
            ToolListManager.ToggleCurrentUserAllUsersCommand.Execute(null);

            (mMediator as IDeviceInfo).SaveEventLogToDatabase(ToolControlOperations.EventLog.Events.Device.AuditLogBuilder.Started(mMediator.EventInfo));
            mMediator.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.AuditStarted));

            // OnAuditCompleted is the callback, for both a successful and an unsuccessful audit.
            new LockerAuditManager(mMediator, OnAuditCompleted).Launch();

            return ConditionCodes.Success;
        }

        private void OnAuditCompleted(bool success)
        {
            // The completion log entry and sound happen only on success. The flag reset and
            // session handling below run either way.
            if (success)
            {
                (mMediator as IDeviceInfo).SaveEventLogToDatabase(ToolControlOperations.EventLog.Events.Device.AuditLogBuilder.Completed(mMediator.EventInfo));
                mMediator.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.AuditCompleted));
            }
            // Cleared before the state check, so a logout event arriving after this point
            // completes the session directly.
            mAuditActive = false;

            // this can happen if door was opened and closed before doing audit.
            if (mCurrentState == LockerStates.DoorClosedWaitingForAuditComplete)
            {
                CompleteLockerSession();
            }
        }

        public override bool SupportsAudit { get { return true; } }

        // end audit functions.
        //***********************************************

        public override void StartSpecialDiagnosticsMode(Action<ConditionCodes> callback)
        {
            // Stored before the request, so both the immediate path and a deferred path can invoke
            // it.
            mStartDiagnosticsCallback = callback;
            StateChangeRequest(LockerStates.Diagnostics);
        }

        public override void EndSpecialDiagnosticsMode()
        {
            lock (mStateLock)
            {
                // Clearing under the lock stops a deferred start from firing on a later return to
                // Idle.
                mStartDiagnosticsCallback = null;
            }

            // Only an active diagnostics state is returned to Idle. A request that was still
            // pending is just dropped.
            if (mCurrentState == LockerStates.Diagnostics)
            {
                StateChangeRequest(LockerStates.Idle);
            }
        }
    }
}
