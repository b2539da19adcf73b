/*
 * Runs a locker's door-driven user session: at login it unlocks the door and waits for it to open,
 * and when the door later closes and locks it scans RFID tags and applies the resulting tool
 * issues and returns. Door status updates from the hardware layer and two one-shot timers drive a
 * set of flags, all guarded by one lock object, that decide which stage the session is in. After a
 * scan, the user's answer either approves the changes or reopens the door for another round. The
 * hardware layer must be initialized, which creates the timers and hooks the door events, before
 * LogIn can unlock anything.
 */
#region

using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Windows.Controls;
using Common;
using Common.Timers;
using Microsoft.Practices.Composite.Presentation.Events;
using ToolControlDatabase;
using ToolControlDatabase.DisplayClasses;
using static ToolControlDevice.Events;
using ToolControlDevice.Hardware.BatteryStatus;
using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.DoorStatus;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlDevice.Hardware.Locker.UserControls;
using ToolControlDevice.Hardware.RfidReaders;
using static ToolControlDevice.Hardware.Toolbox.ToolDetectionMonitor;
using ToolControlDevice.Login;
using ToolControlDevice.OverlayControls;
using ToolControlDevice.StateManagers;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlGUI.Shared.Devices;
using ToolControlGUI.Tools;
using ToolControlGUI.Tools.ToolStatus;
using ToolControlGUI.Tools.Verifications;
using ToolControlOperations.EventLog;
using ToolControlOperations.EventLog.Events.Device;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;
using ThingMagic;
using Update = ToolControlDatabase.Update;

#endregion

namespace ToolControlDevice.Hardware.Locker
{
    /// <summary>
    /// Main hardware interface for a locker. Login, scan and logout readiness are all driven from
    /// door status changes rather than from direct logout calls.
    /// </summary>
    public class LockerHardware : IMainHwInterface
    {
        #region Initialization requests

        /// <summary>
        /// Stored by Initialize and invoked once OnInitializeComplete has the initializer's result.
        /// </summary>
        private Action<ConditionInfo>    mInitCallback;
        /// <summary>
        /// Held from LogIn until the unlock attempt resolves. CompleteDoorUnlockRequest clears it
        /// after invoking it, so any later completion for the same unlock does nothing.
        /// </summary>
        private Action<ConditionCodes>   mLogInCallback;

        public bool SupportsLogout { get; }

        /// <summary>
        /// Updated from AuditStateUpdateEvent and cleared after an approved scan. During an audit
        /// it lets an unchanged scan skip the summary screen.
        /// </summary>
        private bool mActiveAuditConfirmationsComplete;

        public Action TroubleshootingMenuProvider => () =>
        {
            new LockerTroubleshootingMenuVM(Info,HardwareLayer).Launch();
        };

        public Action SystemChangesMenuProvider => () =>
        {
            new LockerSystemChangesMenuVM(Info,HardwareLayer).Launch();
        };

        public bool IsSimulator { get; }

        public IDeviceInfo              Info                 { get; private set; }
        public WcfDeviceParameters      DeviceParameters     { get; private set; }

        public bool SupportsLogin { get; private set; }

        public ILockerHAL HardwareLayer { get; private set; }

        /// <summary>
        /// When no tag reader is present, the null-conditional chain leaves only the "RFID Reader:
        /// " prefix.
        /// </summary>
        public string HwInfo => "RFID Reader: " + HardwareLayer?.TagReaderInterface?.Model;

        /// <summary>
        /// Converts the battery controller's CommandResults into ConditionCodes. A missing battery
        /// interface is reported at once, without sending any command.
        /// </summary>
        public void SetBatteryEjectMode(bool isEjectMode, Action<ConditionCodes> resultCallback)
        {
            var batteryEjectModeControl = HardwareLayer?.BatteryStatusInterface;
            if (batteryEjectModeControl == null) resultCallback?.Invoke(ConditionCodes.UI_ToolboxInterfaceNotAvailable);            
            else batteryEjectModeControl.SetBatteryEjectMode(isEjectMode, result => OnSetBatteryEjectModeResult(result, resultCallback));
        }

        /// <summary>
        /// Only Success counts as success. Every other command result is reported as a failure to
        /// enter eject mode.
        /// </summary>
        private void OnSetBatteryEjectModeResult(CommandResults result, Action<ConditionCodes> resultCallback)
        {
            switch(result)
            {
                case CommandResults.Success:
                    resultCallback?.Invoke(ConditionCodes.Successful);
                    break;
                default:
                    resultCallback?.Invoke(ConditionCodes.Device_CouldNotOpenBatteryEjectMode);
                    break;
            }
        }

        /// <summary>
        /// InitializeResult is reset to UnspecifiedError first, so a LogIn arriving before
        /// initialization finishes is treated as an initialization error.
        /// </summary>
        public void Initialize(Action<ConditionInfo> resultCallback)
        {
            mInitCallback = resultCallback;
            InitializeResult = new ConditionInfo(ConditionCodes.UnspecifiedError,ConditionLocations.DeviceLockerHardware);

            // An existing hardware layer is shut down first, and the new one is built only from
            // that shutdown's callback, so two layers never have hooks in place at the same time.
            if(HardwareLayer != null) DisposeHardwareLayer(false, false, OnHardwareLayerDisposedPriorToInit);
            else InitializeHardwareLayer();
        }

        /// <summary>
        /// Starts the unlock half of a login. The result is delivered later, when the door opens or
        /// the door-open timer elapses, or straight away if the unlock command fails.
        /// </summary>
        public void LogIn(Action<ConditionCodes> resultCallback)
        {
            lock(mLockObject)
            {
                // A failed or pending initialization is passed to the device's own error handler
                // together with this callback, and no unlock is attempted.
                if(InitializeResult.Condition != ConditionCodes.Successful)
                {
                    Info.HardwareLayer.HandleInitializeError(InitializeResult,true,resultCallback);
                    return;
                }

                mLogInCallback = resultCallback;

                // Without door status hardware the door-open timer was never created, so login
                // stops here with a malfunction code.
                if(HardwareLayer.DoorStatusInterface == null)
                {
                    mLogInCallback?.Invoke(ConditionCodes.Device_DoorCircuitryMalfunction);
                    mLogInCallback = null;
                    return;
                }

                // Clears every per-attempt flag, so that the door handler and the timer judge only
                // the events from this unlock.
                mUnlockInProcess              = true;
                mLockEnergizeDetected         = false;
                mUnlockDetected               = false;
                mReadyForRFIDScan             = false;
                mDoorOpenDetectedDuringSession = false;

                // Allows 10 s for the door to open. If the solenoid stops energizing first, the
                // door handler shortens the remaining wait to 1 s.
                mDoorOpenTimer.Reset(UNLOCK_WAIT_FOR_STATE_MSEC);
                HardwareLayer.DoorStatusInterface.UnlockDoor(OnDoorUnlockCommandResponse);

                // Plays the silence sound file, paired with the prompt text telling the user to
                // open the door.
                Info.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.silence,GUIStrings.OpenDoorToCompleteLogin));
            }
        }

        /// <summary>
        /// Alternative login path: the door is treated as already opened, so the next
        /// close-and-lock starts the tag scan without going through the unlock sequence. An opening
        /// after a not-opened report logs its door start here, once the session has started.
        /// </summary>
        public void MarkDoorOpenedAltLogin()
        {
            // The door-open handler skipped the DoorStarted entry for a door that had been
            // reported as not opened, so it is written here instead.
            if(mUnlockedDoorNotOpened)
                Info.SaveEventLogToDatabase(AccessLogBuilder.DoorStarted(Info.EventInfo));
            mUnlockedDoorNotOpened = false;
            mDoorOpenDetectedDuringSession = true;
            mUnlockInProcess = false;
            mReadyForRFIDScan = true;
        }

        public void LogOut(bool useLowPowerMode, bool wasLoggedInWithErrorState, object hardwareMonitor, Action<CommandResults, object> resultCallback, bool supressAlertWarning = false)
        {
            throw new NotSupportedException();
        }

        public void SecureHardware(Action<ConditionCodes> resultCallback) { }

        /// <summary>
        /// Initial wait, after the unlock command is sent, for the door to open.
        /// </summary>
        private const int UNLOCK_WAIT_FOR_STATE_MSEC = 10000;
        /// <summary>
        /// Wait used once the solenoid stops energizing. The door-open timer is also constructed
        /// with this value.
        /// </summary>
        private const int UNLOCK_WAIT_AFTER_ENERGIZE_STOP_MSEC = 1000;

        /// <summary>
        /// Delay after the door closes unlocked before the manual-lock sound is played.
        /// </summary>
        private const int LOCK_WAIT_AFTER_CLOSE_MSEC = 1000;

        #endregion

        /// <summary>
        /// Starts as UnspecifiedError, so LogIn is refused until OnInitializeComplete stores a real
        /// result.
        /// </summary>
        public ConditionInfo InitializeResult { get; private set; } = new ConditionInfo(ConditionCodes.UnspecifiedError, ConditionLocations.DeviceLockerHardware);

        public void Shutdown(bool removePower, bool emergencyShutdown, Action<CommandResults> callback)
        {
            Dispose(removePower, emergencyShutdown, callback);
        }

        /// <summary>
        /// Only records the parameters and subscribes to events. The hardware layer itself is built
        /// later by Initialize.
        /// </summary>
        public LockerHardware(IDeviceInfo info, WcfDeviceParameters deviceParameters,bool simulateHardware = false)
        {
            IsSimulator      = simulateHardware;
            Info             = info;
            DeviceParameters = deviceParameters;

            mVerificationManager = new ToolVerificationManager_Locker(info,this);

            // A locker that was left unlocked is shown as open and ready to scan from the start.
            // ToolId.Value throws if the device has no tool id.
            if(!DeviceParameters.Locked) DeviceStatusHelper.UpdateDeviceStatusState(true,ToolStatuses.ToolboxOpenReadyToScan,Info,Info.Device.ToolId.Value);

            // The three subscriptions made here are removed in Dispose, but not in
            // DisposeHardwareLayer, so they stay in place when Initialize rebuilds the hardware
            // layer.
            Info.EventManager.GetEvent<ChangeDeviceOperatingModeEvent>().Subscribe(OnChangeDeviceOperatingModeEvent, true);
            Info.EventManager.GetEvent<OnDemandConfirmVerificationRequestEvent>().Subscribe(OnDemandConfirmVerificationRequest, true);
            Info.EventManager.GetEvent<AuditStateUpdateEvent>().Subscribe(OnAuditStateUpdateEvent, true);
        }

        private void OnAuditStateUpdateEvent(AbstractAuditManager.AuditStateUpdate newState)
        {
            mActiveAuditConfirmationsComplete = newState.ConfirmationsComplete;
        }

        private void OnDemandConfirmVerificationRequest(Tuple<List<ToolDisplay>,int?,Action<List<VerificationRequest>>> data)
        {
            mVerificationManager.OnDemandToolsVerification(data.Item1.Select(t => t.Id), data.Item2, data.Item3);
        }

        /// <summary>
        /// Publishes a login scan-route request only when the mode crosses between login-blocking
        /// and non-blocking: true when blocking begins, false when it ends. A change between two
        /// blocking modes, or between two non-blocking modes, only updates the stored mode.
        /// </summary>
        private void OnChangeDeviceOperatingModeEvent(DeviceOperatingModes newMode)
        {
            Log.Write("Changing DeviceOperatingModes to " + newMode);

            if(mCurrentOperatingMode != newMode)
            {
                if(mCurrentOperatingMode.BlockLoginRequests())
                {
                    if(!newMode.BlockLoginRequests())
                        Info.EventManager.GetEvent<LogInScanRouteRequestEvent>().Publish(new LogInScanRouteRequest(false,"special mode block",nameof(LockerHardware),null));
                }
                else
                {
                    if(newMode.BlockLoginRequests())
                        Info.EventManager.GetEvent<LogInScanRouteRequestEvent>().Publish(new LogInScanRouteRequest(true, "special mode block", nameof(LockerHardware), null));
                }
                mCurrentOperatingMode = newMode;
            }
        }

        /// <summary>
        /// Starts at the enum's default value until the first mode change event arrives. It also
        /// gates whether door events are processed at all.
        /// </summary>
        private DeviceOperatingModes mCurrentOperatingMode;

        private void OnHardwareBatteryStatusUpdated(BatteryControlStatus newStatus)
        {
            Info.EventManager.GetEvent<BatteryStatusUpdatedEvent>().Publish(newStatus);
        }

        /// <summary>
        /// Continuation of Initialize after an earlier hardware layer has finished shutting down.
        /// The shutdown result is ignored.
        /// </summary>
        private void OnHardwareLayerDisposedPriorToInit(CommandResults result)
        {
            InitializeHardwareLayer();
        }

        /// <summary>
        /// Chooses the mock layer for a simulator and the real layer otherwise, then hands the
        /// layer's initializer to an overlay that reports back to OnInitializeComplete.
        /// </summary>
        private void InitializeHardwareLayer()
        {
            if(IsSimulator)
            {
                HardwareLayer = new LockerHALMock(DeviceParameters.Locked,true);
                // The simulator window is a UI element, so it is created on the UI thread.
                // DisposeHardwareLayer closes it the same way.
                ThreadHelper.LaunchOnUIThreadWithDisplayHandler(ConditionLocations.LockerHardwareLaunchSimulator,Info,() =>
                {
                    mHwSimulatorWindow = new LockerHalSimulatorWindow(HardwareLayer as LockerHALMock,Info);
                    mHwSimulatorWindow.Show();
                });
            }
            else HardwareLayer = new HwAbstractionLayer();

            new HardwareInitializerOverlayVM(HardwareLayer.GetInitializer(DeviceParameters), OnInitializeComplete, GUIStrings.Initializing, Info.Device.SerialNumber, Info).Launch();
        }

        /// <summary>
        /// Hooks hardware events only for the interfaces that exist. The stored result gates LogIn,
        /// and SupportsLogin is recomputed before the caller is told.
        /// </summary>
        private void OnInitializeComplete(ConditionInfo result)
        {
            InitializeResult = result;

            if(HardwareLayer.BatteryStatusInterface != null)
                HardwareLayer.BatteryStatusInterface.BatteryStatusUpdated += OnHardwareBatteryStatusUpdated;

            if(HardwareLayer.DoorStatusInterface != null)
            {
                // Seeds a known starting status, so the first hardware update has something to be
                // compared against.
                mLastDoorStatus = new DoorStatusData(false,true,true);
                mDoorCloseTimer = new OneShotTimer(OnDoorCloseTimerElapsed,LOCK_WAIT_AFTER_CLOSE_MSEC);
                mDoorOpenTimer  = new OneShotTimer(OnDoorOpenTimerElapsed,UNLOCK_WAIT_AFTER_ENERGIZE_STOP_MSEC);
                HardwareLayer.DoorStatusInterface.DoorStatusUpdated += OnDoorStatusUpdatedEvent;
            }

            RefreshSupportsLogin();

            mInitCallback?.Invoke(result);
        }

        /// <summary>
        /// Login needs door status, tag reader and power controller together. If any one is
        /// missing, SupportsLogin becomes false.
        /// </summary>
        private void RefreshSupportsLogin()
        {
            if(HardwareLayer.DoorStatusInterface == null || HardwareLayer.TagReaderInterface == null || HardwareLayer.SystemPowerControllerInterface == null)
            {
                SupportsLogin = false;         
                return;
            }

            SupportsLogin = true;
        }

        /// <summary>
        /// Compares the new door status with the previous one and handles each changed field in
        /// turn: closed, then locked, then energizing. After that it checks for the
        /// closed-and-locked condition that starts a tag scan. Every branch runs under mLockObject,
        /// the same lock that LogIn and the timers take.
        /// </summary>
        private void OnDoorStatusUpdatedEvent(DoorStatusData newStatus)
        {
            lock(mLockObject)
            {
                // In operating modes that do not process locker door changes, the update is
                // dropped and mLastDoorStatus is left unchanged, so the next processed update is
                // compared against an older status.
                if(!mCurrentOperatingMode.ProcessLockerDoorChangeEvents()) { return; }

                if(mLastDoorStatus != null)
                {
                    // An update that changes none of the three tracked fields returns early and is
                    // not stored.
                    if(mLastDoorStatus.IsClosed        != newStatus.IsClosed
                       || mLastDoorStatus.IsLocked         != newStatus.IsLocked
                       || mLastDoorStatus.UnlockingInProcess != newStatus.UnlockingInProcess
                    )
                    {
                        // Closed changed
                        if(mLastDoorStatus.IsClosed != newStatus.IsClosed)
                        {
                            // Door's closed
                            if(newStatus.IsClosed)
                            {
                                Log.Write("Door closed");

                                // With a session active, the door completion and the close
                                // handling happen only while no scan is under way. Without a
                                // session, the close is simply logged.
                                if(Info.IsEmployeeLoggedIn)
                                {
                                    if(!mLogOutProcessStarted)
                                    {
                                        Info.SaveEventLogToDatabase(AccessLogBuilder.DoorCompleted(Info.EventInfo));

                                        // Did the user open and close the door while the solenoid was still energized?
                                        if(newStatus.UnlockingInProcess)
                                        {
                                            Log.Write(Log.Type.Warning,"Door opened and closed while lock was still energized");
                                            // Closing while the solenoid is still energized gets a
                                            // warning sound instead of the manual-lock timer.
                                            Info.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.lockerwaitingsolenoidscanning));
                                        }
                                        else
                                            if(!newStatus.IsLocked) // Don't start the timer if already locked
                                                mDoorCloseTimer.Start();
                                    }
                                }
                                else Info.SaveEventLogToDatabase(AccessLogBuilder.DoorCompleted(Info.EventInfo));
                            }
                            else
                            {
                                Log.Write("Door opened");
                                // The door opened, so the unlock attempt no longer needs its
                                // timeout.
                                mDoorOpenTimer.Stop(); 

                                // An unlock is pending (or its door was reported not opened and is
                                // still unlocked) and no employee session exists yet: this opening
                                // completes the login and arms the RFID scan for the next
                                // close-and-lock.
                                if((mUnlockInProcess || mUnlockedDoorNotOpened) && !Info.IsEmployeeLoggedIn)
                                {
                                    // With no unlock pending the door was reported not opened: the
                                    // resolver starts the session, then MarkDoorOpenedAltLogin logs
                                    // the door start.
                                    mUnlockedDoorNotOpened = !mUnlockInProcess;
                                    // Door unlocked from a normal Login (Not Alt Login)
                                    mDoorOpenDetectedDuringSession = true;
                                    // Complete the door unlock request.

                                    CompleteDoorUnlockRequest(ConditionCodes.Successful);
                                    if(!mUnlockedDoorNotOpened)
                                        Info.SaveEventLogToDatabase(AccessLogBuilder.DoorStarted(Info.EventInfo));
                                    // Clearing mUnlockInProcess here, together with setting
                                    // mReadyForRFIDScan, lets the next closed-and-locked update
                                    // start the scan.
                                    mUnlockInProcess  = false;
                                    mReadyForRFIDScan = true;
                                }
                                else if(Info.IsEmployeeLoggedIn)
                                {
                                    // A re-opening during an existing session, for example after a
                                    // Reopen answer, arms another scan unless one is already
                                    // running.
                                    if(!mLogOutProcessStarted)
                                    {
                                        Info.SaveEventLogToDatabase(AccessLogBuilder.DoorStarted(Info.EventInfo));
                                        mDoorOpenDetectedDuringSession = true;
                                        mUnlockInProcess               = false;
                                        mReadyForRFIDScan              = true;
                                    }
                                }
                                else
                                {
                                    // Opening with no session and no pending unlock counts as
                                    // spontaneous: it is logged, shown as unlocked and ready to
                                    // scan, and persisted as unlocked.
                                    Info.SaveEventLogToDatabase(AccessLogBuilder.UnlockedStartedSpontaneous(Info.EventInfo));

                                    DeviceStatusHelper.UpdateDeviceStatusState(true,ToolStatuses.ToolboxUnlocked,Info,Info.Device.ToolId.Value);
                                    DeviceStatusHelper.UpdateDeviceStatusState(true,ToolStatuses.ToolboxOpenReadyToScan,Info,Info.Device.ToolId.Value);

                                    MarkDeviceLockedStateToDb(false);
                                }
                            }
                        }

                        // Locked changed
                        if(mLastDoorStatus.IsLocked != newStatus.IsLocked)
                        {
                            if(newStatus.IsLocked)
                            {
                                Log.Write("Lock was locked");
                                // Locking before the close timer fires cancels the manual-lock
                                // sound.
                                if(mDoorCloseTimer.Enabled)
                                    mDoorCloseTimer.Stop();
                            }
                            else
                            {
                                Log.Write("Lock was unlocked");
                                // Records that the lock reported an actual unlock.
                                // OnDoorOpenTimerElapsed uses this to tell a lock that never
                                // released apart from one that released and relocked.
                                mUnlockDetected = true;
                            }
                        }

                        if(mLastDoorStatus.UnlockingInProcess != newStatus.UnlockingInProcess)
                        {
                            if(newStatus.UnlockingInProcess)
                            {
                                Log.Write("UnlockInProcess started");
                                // Records that the solenoid energized. Without this flag, a
                                // timeout with the door still locked is reported as
                                // Device_DoorNotUnlocked.
                                mLockEnergizeDetected = true;
                            }
                            else
                            {
                                Log.Write("UnlockInProcess stopped");

                                // Once energizing stops, a pending unlock timeout is shortened to
                                // 1 s, so the outcome is judged soon after the solenoid drops
                                // instead of after the full 10 s.
                                if(mDoorOpenTimer.Enabled)
                                    mDoorOpenTimer.Reset(UNLOCK_WAIT_AFTER_ENERGIZE_STOP_MSEC);
                            }
                        }

                        // Check to see if locked & closed while no unlock is in process.
                        if(newStatus.IsLocked && newStatus.IsClosed && !mUnlockInProcess)
                        {
                            // A closed and locked door ends any not-opened unlock, so a later
                            // opening is no longer tied to that login.
                            mUnlockedDoorNotOpened = false;
                            DeviceStatusHelper.UpdateDeviceStatusState(false,ToolStatuses.ToolboxUnlocked,Info,Info.Device.ToolId.Value,updateServer:true);
                            if(Info.IsEmployeeLoggedIn)
                            {
                                if(!mLogOutProcessStarted)
                                {
                                    // Wait for open, & close
                                    if(mReadyForRFIDScan)
                                    {
                                        // mLogOutProcessStarted blocks further door handling in
                                        // this session until OnClosePowerRelayResponse clears it.
                                        // Clearing mReadyForRFIDScan means one open-and-close
                                        // produces one scan.
                                        mLogOutProcessStarted = true;
                                        mReadyForRFIDScan     = false;

                                        StartTagReadProcess();
                                    }
                                }
                            }
                            else
                            {
                                // Only a transition from unlocked to locked counts as the end of a
                                // spontaneous opening, so repeated locked updates are not logged
                                // again.
                                if(!mLastDoorStatus.IsLocked && newStatus.IsLocked)
                                {
                                    Info.SaveEventLogToDatabase(AccessLogBuilder.UnlockedCompletedSpontaneous(Info.EventInfo));
                                    MarkDeviceLockedStateToDb(true);
                                }
                            }
                        }
                    }
                    else return;
                }

                // Reached only when a tracked field changed, or when there was no previous status.
                mLastDoorStatus = newStatus;
            }
        }

        /// <summary>
        /// Persists the locked flag in memory and in the device parameter table. A database failure
        /// is only logged, so the two can disagree.
        /// </summary>
        private void MarkDeviceLockedStateToDb(bool isLocked)
        {
            try
            {
                using DbConnection dbcLocker = DalFactory.GetDbConnection(Info.DbConnectionString);
                dbcLocker.Open();
                Info.DeviceParameters.Locked = isLocked;

                var updateDevParams = new Update.DeviceParametersDb(dbcLocker);
                updateDevParams.UpdateSingleParameter(ParameterNamesDevice.ToolRoom_Boolean_IsLocked,secureCredentialsBoolean:isLocked);
            }
            catch(Exception ex)
            {
                Log.Write(ex);
            }
        }

        /// <summary>
        /// Ends an unlock attempt by clearing the pending flag and stopping the timer, then reports
        /// to the login caller. Monitor locks are reentrant, so this is also safe to call from
        /// handlers that already hold mLockObject.
        /// </summary>
        private void CompleteDoorUnlockRequest(ConditionCodes result)
        {
            lock(mLockObject)
            {
                mUnlockInProcess = false;
                mDoorOpenTimer.Stop(); // Make sure not running
            }

            mLogInCallback?.Invoke(result);
            mLogInCallback = null;
        }

        /// <summary>
        /// Only a failed unlock command ends the attempt here. On success the outcome comes from
        /// door events or the timer.
        /// </summary>
        private void OnDoorUnlockCommandResponse(CommandResults result)
        {
            if(result != CommandResults.Success)
                CompleteDoorUnlockRequest(ConditionCodes.Failure);
        }

        /// <summary>
        /// Decides why an unlock attempt produced no door opening, using the last door status and
        /// the energize and unlock flags. Example: energizing seen but no unlock reported gives
        /// Device_DoorNotEnergized. Energizing and an unlock both seen, yet the door is still
        /// locked, gives Device_DoorStillLocked.
        /// </summary>
        private void OnDoorOpenTimerElapsed()
        {
            lock(mLockObject)
            {
                if(mLastDoorStatus != null)
                {
                    if(!mLastDoorStatus.IsLocked)
                    {
                        // An unlocked door with no session yet becomes the not-opened state, which
                        // a later opening or MarkDoorOpenedAltLogin can still complete. If a
                        // session already exists, nothing is reported.
                        if(!Info.IsEmployeeLoggedIn)
                        {
                            Log.Write("Locker door unlocked, but not yet opened.  Reporting status.");
                            mUnlockedDoorNotOpened = true;
                            CompleteDoorUnlockRequest(ConditionCodes.Device_SolenoidUnlocked_DoorNotOpen);
                        }
                    }
                    else
                    {
                        if(!mLockEnergizeDetected)
                        {
                            // Door not unlocked case
                            CompleteDoorUnlockRequest(ConditionCodes.Device_DoorNotUnlocked);
                        }
                        else if(!mUnlockDetected)
                        {
                            CompleteDoorUnlockRequest(ConditionCodes.Device_DoorNotEnergized);
                        }
                        else CompleteDoorUnlockRequest(ConditionCodes.Device_DoorStillLocked);
                    }
                }
                else
                {
                    CompleteDoorUnlockRequest(ConditionCodes.Failure);
                }

                // The pending flag is cleared on every path, including the unlocked-with-session
                // case where no result is delivered.
                mUnlockInProcess = false;
            }
        }

        /// <summary>
        /// Runs 1 s after a close with the door still unlocked, and asks the user to lock manually
        /// if nothing has changed since.
        /// </summary>
        private void OnDoorCloseTimerElapsed()
        {
            lock(mLockObject)
            {
                if(mLastDoorStatus.IsClosed && !mLastDoorStatus.IsLocked)
                {
                    Info.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.LockerDoorClosed_ManualLock));
                }
            }
        }

        /// <summary>
        /// First step of the scan: the power relay is opened before reading tags, and
        /// OnOpenPowerRelayResponse continues from there.
        /// </summary>
        private void StartTagReadProcess()
        {
            // Avoiding re-energizing the lock so pull the power lead
            HardwareLayer.SystemPowerControllerInterface.SendCommandToDevice(new SetRelayStateCommand(false,OnOpenPowerRelayResponse));
        }

        /// <summary>
        /// A relay failure is only logged, and the scan proceeds anyway.
        /// </summary>
        private void OnOpenPowerRelayResponse(CommandResults result)
        {
            if(result != CommandResults.Success)
                Log.Write(Log.Type.Error,"Failed to open power relay, continuing on");

            ScanTagsAndAnalyzeWrapErrors();
        }

        /// <summary>
        /// Turns reader failures into a repair flow instead of an exception. Tags gathered in
        /// earlier scans are carried through the repair, so a retry still includes them.
        /// </summary>
        private void ScanTagsAndAnalyzeWrapErrors(RfidReadSet cumulativeTagsRead = null)
        {
            try 
            {
                ScanTagsAndAnalyze(cumulativeTagsRead);
            }
            catch (ReaderException ex)
            {
                Log.Write(ex);
                new TagInterfaceRepair(Info,HardwareLayer,x => OnTagInterfaceRepairResult(x, cumulativeTagsRead)).Launch();
            }
        }

        /// <summary>
        /// Repair may have changed which interfaces exist, so SupportsLogin is recomputed. If
        /// repair fails, an empty change list is accepted, which closes the relay and signals that
        /// logout can proceed.
        /// </summary>
        private void OnTagInterfaceRepairResult(bool repairSucceeded, RfidReadSet previousTagsRead)
        {
            RefreshSupportsLogin();

            if (repairSucceeded)
                ScanTagsAndAnalyzeWrapErrors(previousTagsRead);
            else
                OnUserOkResponse(new List<WcfToolChangeUpdate>(), null, LockerSummaryScreenResponses.Accept);
        }

        /// <summary>
        /// Reads tags for the reader's configured duration, merges any tags carried over from an
        /// earlier scan, and matches them against the tool tag states stored in the database. The
        /// detection results then go either to the audit shortcut or to the verification manager.
        /// </summary>
        private void ScanTagsAndAnalyze(RfidReadSet cumulativeTagsRead = null)
        {
            // A missing reader is raised as a ReaderException, so it takes the same repair path as
            // a read failure.
            if(HardwareLayer.TagReaderInterface == null) throw new ReaderException("tag reader interface not available");

            var timeToScanMsec = HardwareLayer.TagReaderInterface.MilliSecsToScan;
            // The overlay shows progress for the same duration that is passed to ReadTags.
            new ProgressBarOverlayVM(GUIStrings.Scanning,null,Info,timeToScanMsec).Launch();

            var tagsRead = HardwareLayer.TagReaderInterface.ReadTags(timeToScanMsec);
            Log.Write(tagsRead.LogInfoCombineTags());

            // On a rescan the earlier read set is appended, so a tag seen in any pass counts.
            if(cumulativeTagsRead != null)
            {
                Log.Write("Including cumulative tags read from previous scan");
                tagsRead.ReadTagInfoList.AddRange(cumulativeTagsRead.ReadTagInfoList);
            }

            List<ToolTagStateData> tagStateData;
            using(var dbcTerminal = DalFactory.GetDbConnection(Info.DbConnectionString))
            {
                dbcTerminal.Open();
                tagStateData = new Update.ToolsDb(dbcTerminal).GetToolTagStateData();
            }

            // Compares the tags read with the stored tag states to decide which tools are being
            // issued or returned.
            var detectionResults = ToolProcessor.ProcessTools(tagsRead,tagStateData);
            Log.Write(detectionResults.LogInfo());

            // During an audit with confirmations complete and nothing issued or returned, accept without showing the summary
            if (mCurrentOperatingMode == DeviceOperatingModes.Audit && mActiveAuditConfirmationsComplete && detectionResults.ToolsToIssue.Count == 0 && detectionResults.ToolsToReturn.Count == 0)
                OnUserOkResponse(detectionResults.GetUpdateList(Info.EventInfo, Info.DbConnectionString), tagsRead, LockerSummaryScreenResponses.Accept);            
            else
                mVerificationManager.ProcessDetectionResults(detectionResults,
                    () => OnUserOkResponse(detectionResults.GetUpdateList(Info.EventInfo, Info.DbConnectionString),tagsRead,LockerSummaryScreenResponses.Reopen),
                    () =>
                    {
                        var updateList = detectionResults.GetUpdateList(Info.EventInfo, Info.DbConnectionString);
                        new LockerSummaryDisplayVM(Info, updateList,
                            x => OnUserOkResponse(updateList, tagsRead, x),
                                mCurrentOperatingMode == DeviceOperatingModes.Audit,!mActiveAuditConfirmationsComplete).Launch();
                    });
        }

        /// <summary>
        /// Routes the summary answer. Rescan reads again in the background with the accumulated
        /// tags. Every other answer closes the power relay, and only approving answers first
        /// finalize the changes.
        /// </summary>
        private void OnUserOkResponse(List<WcfToolChangeUpdate> updateList, RfidReadSet cumulativeTagsRead, LockerSummaryScreenResponses response)
        {
            // Treat a timeout as if an action was taken so results are processed in the same sequence
            var approved = response == LockerSummaryScreenResponses.Timeout || response == LockerSummaryScreenResponses.Accept || response == LockerSummaryScreenResponses.AcceptChangesDuringAudit;

            // The rescan passes this scan's read set, which already holds the earlier passes, so
            // the tag union keeps growing.
            if(response == LockerSummaryScreenResponses.Rescan) ThreadHelper.BackgroundTaskWithDisplayHandler(ConditionLocations.LockerHardwareRescan,Info,() => ScanTagsAndAnalyzeWrapErrors(cumulativeTagsRead));            
            else
            {
                // Reopen and any other non-approving answer skip finalization here.
                // OnLoginResultAfterUserSessionContinue finalizes those updates only if the
                // re-login fails.
                if(approved) FinalizeLockerScanResults(updateList);

                // Close the power lead                
                HardwareLayer.SystemPowerControllerInterface.SendCommandToDevice(new SetRelayStateCommand(true,x => OnClosePowerRelayResponse(x,approved,updateList)));
            }
        }

        /// <summary>
        /// Applies approved changes in order: session summary, verification finalization, the local
        /// tool transaction update for the current employee, then the status update and the
        /// completion event.
        /// </summary>
        private void FinalizeLockerScanResults(List<WcfToolChangeUpdate> updateList)
        {
            SessionSummaryFactory.CreateToolIssueSessionSummaryVM(updateList,Info,null,5,null,null).Launch();

            mVerificationManager.Finalize(updateList);

            // Now that the device is updated, save the tool transaction updates to the local database
            new ToolChangeLocalUpdater(updateList,Info.EventInfo,Info.UserDefinedFieldCache).Execute(Info.CurrentEmployee.Id,Info.EventManager,Info.DbConnectionString);

            DeviceStatusHelper.UpdateDeviceStatusState(false,ToolStatuses.ToolboxOpenReadyToScan,Info,Info.Device.ToolId.Value,true);
            Info.EventManager.GetEvent<ToolDetectionDataProcessingCompleteEvent>().Publish(null);
        }

        /// <summary>
        /// The logOut argument is the approval flag from OnUserOkResponse. Approved results signal
        /// logout readiness; anything else unlocks the door again to continue the same session.
        /// </summary>
        private void OnClosePowerRelayResponse(CommandResults result, bool logOut, List<WcfToolChangeUpdate> updateList)
        {
            if(result != CommandResults.Success) Log.Write(Log.Type.Error,"Failed to close power relay, continuing on");

            // Cleared before any re-login, so door events for the next round are processed again.
            mLogOutProcessStarted = false;

            if(logOut)
            {
                mActiveAuditConfirmationsComplete = false;
                // The published flag tells listeners whether any tool changes were recorded.
                Info.EventManager.GetEvent<RfidHardwareReadyForLogout>().Publish(updateList?.Count > 0);
            }
            else
            {
                // Log in again to keep the session going
                LogIn(x => OnLoginResultAfterUserSessionContinue(x,updateList));
            }
        }

        /// <summary>
        /// A successful re-login needs no action here, because the door cycle continues as before.
        /// On failure, the suspended updates are applied and logout is signalled, just as an
        /// approved scan would do.
        /// </summary>
        private void OnLoginResultAfterUserSessionContinue(ConditionCodes result, List<WcfToolChangeUpdate> updateList)
        {
            if(result != ConditionCodes.Successful)
            {
                // Log out process
                Log.Write(Log.Type.Warning,$"Request to re-login and continue session failed with result {result}.\nFinalizing suspended tool updates and logging user out.");
                FinalizeLockerScanResults(updateList);
                Info.EventManager.GetEvent<RfidHardwareReadyForLogout>().Publish(updateList?.Count > 0);
            }
        }

        /// <summary>
        /// Full teardown: removes the constructor's event subscriptions, then shuts down the
        /// hardware layer.
        /// </summary>
        private void Dispose(bool removePower, bool emergencyShutdown, Action<CommandResults> callback)
        {
            Info.EventManager.GetEvent<ChangeDeviceOperatingModeEvent>().Unsubscribe(OnChangeDeviceOperatingModeEvent);
            Info.EventManager.GetEvent<OnDemandConfirmVerificationRequestEvent>().Unsubscribe(OnDemandConfirmVerificationRequest);
            Info.EventManager.GetEvent<AuditStateUpdateEvent>().Unsubscribe(OnAuditStateUpdateEvent);
            DisposeHardwareLayer(removePower,emergencyShutdown,callback);
        }

        /// <summary>
        /// Unhooks hardware events and disposes both timers before shutting the layer down, so no
        /// door callback or timer runs against a layer that is going away. The layer's shutdown
        /// reports through the given callback.
        /// </summary>
        private void DisposeHardwareLayer(bool removePower, bool emergencyShutdown, Action<CommandResults> callback)
        {
            if(HardwareLayer.BatteryStatusInterface != null)
                HardwareLayer.BatteryStatusInterface.BatteryStatusUpdated -= OnHardwareBatteryStatusUpdated;

            if(HardwareLayer.DoorStatusInterface != null)
                HardwareLayer.DoorStatusInterface.DoorStatusUpdated -= OnDoorStatusUpdatedEvent;

            mDoorCloseTimer?.Dispose();
            mDoorCloseTimer = null;

            mDoorOpenTimer?.Dispose();
            mDoorOpenTimer = null;

            // Closed on the UI thread, where it was created.
            if(mHwSimulatorWindow != null)
            {
                ThreadHelper.LaunchOnUIThreadWithDisplayHandler(ConditionLocations.LockerHardwareCloseSimulator,Info,() =>
                {
                    mHwSimulatorWindow.Dispose();
                    mHwSimulatorWindow.Close();
                    mHwSimulatorWindow = null;
                });
            }

            // The battery shutdown delay applies only when power is removed. A missing configured
            // value counts as 0 s.
            HardwareLayer.Shutdown(removePower ? DeviceParameters.ServiceParameters.DeviceBatteryControlShutdownDelaySeconds ?? 0 : 0,emergencyShutdown,callback);
        }

        /// <summary>
        /// Guards the door-session flags, mLastDoorStatus and the timers against concurrent door
        /// events, timer callbacks and login calls.
        /// </summary>
        private readonly object mLockObject = new object();

        #region LOGIN PROCESSES

        private bool mUnlockInProcess         = false; // Door must open within UNLOCK_WAIT_FOR_STATE_MSEC
        private bool mReadyForRFIDScan            = false; // Ready for RFID scan after open & close
        private bool mLockEnergizeDetected        = false; // Lock energize detected during unlock
        private bool mUnlockDetected              = false; // Lock hw indicated the unlock actually occurred        
        private bool mDoorOpenDetectedDuringSession = false; // Door was opened during the current session
        /// <summary>
        /// Set when a scan starts and cleared after the power relay closes again. While it is set,
        /// door events do not log or start a new scan.
        /// </summary>
        private bool mLogOutProcessStarted        = false;
        private bool mUnlockedDoorNotOpened       = false; // Reported unlocked but not opened; an opening before it relocks belongs to that login

        #endregion

        /// <summary>
        /// Unlock timeout. It is created only when door status hardware exists, and disposed with
        /// the hardware layer.
        /// </summary>
        private OneShotTimer                     mDoorOpenTimer;
        /// <summary>
        /// Manual-lock reminder, started when the door closes unlocked during a session.
        /// </summary>
        private OneShotTimer                     mDoorCloseTimer;

        /// <summary>
        /// Last door status that was processed. It is the baseline for change detection and the
        /// state the timers read.
        /// </summary>
        private DoorStatusData                   mLastDoorStatus      = null;
        private LockerHalSimulatorWindow         mHwSimulatorWindow   = null;  // This is the hardware sim window

        /// <summary>
        /// Handles tool verification for scan results, for on-demand requests, and when changes are
        /// finalized.
        /// </summary>
        private readonly ToolVerificationManager_Locker mVerificationManager;
    }
}
