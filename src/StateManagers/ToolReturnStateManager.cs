/*
 * Runs the state machine of a tool return locker kiosk. Every state transition goes through
 * StateChangeRequest under a single lock, and a shutdown request can defer itself until the kiosk
 * is back at Idle. Hardware initialization builds the locker view models, subscribes to login and
 * tip events and then moves the kiosk to Idle. A badge login then leads to LoggedIn and a workflow
 * selection screen, and logout goes back through the hardware to Idle. Tool-list rebuilds colour
 * the locker doors by who each stored tool is waiting for, and the door LEDs are then set to match
 * the state and the tool list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using Common;
using Microsoft.Practices.Composite.Presentation.Events;
using ToolControlDatabase;
using ToolControlDevice.Hardware;
using ToolControlDatabase.DisplayClasses;
using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.ToolKiosk;
using ToolControlDevice.Hardware.ToolKiosk.FxLocker;
using ToolControlDevice.Hardware.ToolKiosk.UserControls;
using ToolControlDevice.Login;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlGUI.Tools.ToolStatus;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.LocalizedEnums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.StateManagers
{
    /// <summary>
    /// Drives login, logout, diagnostics and shutdown for a tool return locker, and keeps its door
    /// colours and LEDs in step with the tools in progress.
    /// </summary>
    public class ToolReturnStateManager : AbstractDeviceStateManager
    {
        /// <summary>
        /// Supplies the tools in progress that drive door colours, LED patterns and the
        /// drawer-occupancy status, and calls OnToolListUpdated when its list changes.
        /// </summary>
        public ToolKioskToolListViewVM ToolListManager { get; protected set; }

        /// <summary>
        /// Kiosk states. LoggingIn and LoggingOut cover hardware work in flight, and once the state
        /// is ShuttingDown no further transition is accepted.
        /// </summary>
        private enum ToolReturnStates
        {
            Initializing,
            Idle,
            LoggingIn,
            LoggedIn,
            LoggingOut,
            ShuttingDown,
            Unsecured,
            Diagnostics
        };

        /// <summary>
        /// Guards every read and write of the state in StateChangeRequest, so that two transition
        /// requests cannot interleave.
        /// </summary>
        private readonly object mStateLock = new object();
        private FxLockerVM mFxLocContentVM;

        public FxLockerVM FxLocContentVM
        {
            get => mFxLocContentVM;
            private set { mFxLocContentVM = value; OnPropertyChanged("FxLocContentVM"); }
        }

        private string mUserInstructions;

        public string UserInstructions
        {
            get => mUserInstructions;
            set { mUserInstructions = value; OnPropertyChanged("UserInstructions"); }
        }

        /// <summary>
        /// Brushes loaded from application resources in the constructor. They colour doors and
        /// legend entries by whether a stored tool waits for a courier or an employee.
        /// </summary>
        private readonly SolidColorBrush mWaitingForCourierColorBrush;
        private readonly SolidColorBrush mWaitingForEmployeeColorBrush;
        /// <summary>
        /// Employee whose login is pending. While it is non-null, further login requests are
        /// ignored, and it is cleared on every request for Idle or when a login is refused.
        /// </summary>
        private WcfEmployee mPendingEmployeeLogin;
        private readonly bool mLoggedInWithHardwareError;
        /// <summary>
        /// Set when shutdown is requested outside Idle or Unsecured. The next Idle request then
        /// completes the shutdown instead of idling.
        /// </summary>
        private bool mShutdownRequested;

        protected override void Setup()
        {
            // Called by the base class. It builds the login checker and the tool list view model,
            // passing OnToolListUpdated as the list's change callback.
            mLoginChecker = new LogInPermissionCheckerService(mMediator);
            ToolListManager = new ToolKioskToolListViewVM(mMediator, OnToolListUpdated);
        }

        private readonly WcfDeviceParameters mDeviceParameters;

        /// <summary>
        /// Serializes door colouring and the occupancy count in OnToolListUpdated.
        /// </summary>
        private object mLockerIndicatorLockObject = new object();
        /// <summary>
        /// Serializes door LED updates, so one batch of LED commands completes or times out before
        /// the next begins.
        /// </summary>
        private readonly object mDoorLedLockObject = new object();
        private ToolReturnStates mCurrentState;
        private readonly LegendItem mWaitingForCourierLegendItem;
        private readonly LegendItem mWaitingForEmployeeLegendItem;
        /// <summary>
        /// Caller's callback from StartSpecialDiagnosticsMode. It is invoked at most once, with the
        /// outcome of the diagnostics transition, and then cleared.
        /// </summary>
        private Action<ConditionCodes> mStartDiagnosticsCallback;

        public ToolReturnStateManager(IMediator mediator, WcfDeviceParameters deviceParameters) :
            base(mediator, deviceParameters, dbAvailable: true)
        {
            mDeviceParameters = deviceParameters;
            // FindResource throws if a key is missing, and the casts throw if a resource is not a
            // SolidColorBrush, so both keys must exist in the application resources.
            mWaitingForCourierColorBrush = (SolidColorBrush)
                Application.Current.FindResource("StdWaitingForCourierBrush");
            mWaitingForEmployeeColorBrush = (SolidColorBrush)
                Application.Current.FindResource("StdWaitingForEmployeeBrush");
            // Legend text falls back to an empty string when the localized string is null.
            mWaitingForCourierLegendItem = new LegendItem(mWaitingForCourierColorBrush,
                EnumStrings.ToolStatuses_WaitingForCourier ?? "");

            mWaitingForEmployeeLegendItem = new LegendItem(mWaitingForEmployeeColorBrush,
                EnumStrings.ToolStatuses_WaitingForEmployee ?? "",
                false);
        }

        /// <summary>
        /// Freezing makes the brush read-only, which in WPF also lets it be used from threads other
        /// than the one that created it.
        /// </summary>
        private SolidColorBrush CreateBrushHelper(Color color)
        {
            var brush = new SolidColorBrush(color);

            if (brush.CanFreeze)
            {
                brush.Freeze();
            }

            return brush;
        }

        /// <summary>
        /// Passes tip-process progress to the auto-logout monitor as a change on drawer 1, with the
        /// second argument true while the process runs and false once it completes.
        /// </summary>
        private void OnTipProcessTransition(bool isComplete)
        {
            Log.Write("Tip process " + (isComplete ? "COMPLETE" : "STARTED"));
            mAutoLogoutMonitor.DrawerStateChanged(new Hardware.DrawerState.DrawerStateChangeData(
                1,
                !isComplete,
                true));
        }

        private ToolReturnStates CurrentState
        {
            get => mCurrentState;
            set
            {
                // Logs every assignment, even when the new value equals the old one.
                Log.Write($"Current State changed from {mCurrentState} to {value}");
                mCurrentState = value;
            }
        }

        public override bool SupportsLogout
        {
            get => true;
            protected set { /* Do Nothing */ }
        }

        /// <summary>
        /// Yields text such as "CurrentState: Idle".
        /// </summary>
        public override string CurrentStatus => $@"{nameof(CurrentState)}: {CurrentState}";

        public override string LogOutMessage => GUIStrings.LogoutClick;

        protected override SoundFiles DeviceOpenNagSound => SoundFiles.DoorOpenNag;

        public override void Dispose()
        {
            // The tool list view model is disposed before the base disposal runs.
            ToolListManager?.Dispose();
            base.Dispose();
        }

        protected override void DeviceSpecificDispose()
        {
            // Undoes the two subscriptions made in OnInitHardwareResultSpecific.
            mMediator.EventManager.GetEvent<Events.TipProcessTransitionEvent>().Unsubscribe(OnTipProcessTransition);
            mMediator.EventManager.GetEvent<Events.LogInStartEvent>().Unsubscribe(OnLogInRequested);
            FxLocContentVM?.Dispose();
        }

        protected override void ResetStateMachineToInitialize()
        {
            CurrentState = ToolReturnStates.Initializing;
        }

        protected override void DeviceSpecificShutdown()
        {
            // Shutdown is a special near terminal state and there is no coming back from it
            // After this point, the application is shutting down, so there is no point in tracking
            // whether the hardware returns an error at the end of this command
            StateChangeRequest(ToolReturnStates.ShuttingDown);
        }

        /// <summary>
        /// Returning false refuses any cancel request, so a shutdown cannot be undone.
        /// </summary>
        protected override bool DeviceSpecificCancelShutdown()
        {
            return false;
        }

        private void OnLogInRequested(WcfEmployee pendingEmployee)
        {
            // A second badge scan while a login is pending is dropped rather than queued.
            if (mPendingEmployeeLogin == null)
            {
                mPendingEmployeeLogin = pendingEmployee;
                StateChangeRequest(ToolReturnStates.LoggingIn);
            }
        }

        protected override void LogOutCommandExecute()
        {
            StateChangeRequest(ToolReturnStates.LoggingOut);
        }

        protected override void OnInitHardwareResultSpecific(ConditionInfo result)
        {
            // Tip events are handled on a background thread, and the final argument keeps the
            // subscription referenced.
            mMediator.EventManager.GetEvent<Events.TipProcessTransitionEvent>()
                .Subscribe(OnTipProcessTransition, ThreadOption.BackgroundThread, true);

            // Instantiate FX Locker
            FxLocContentVM = new FxLockerVM(
                mMediator,
                mDeviceParameters?.ToolReturnSetup?.ModuleItems,
                legendItems: new List<LegendItem>
                {
                    mWaitingForCourierLegendItem,
                    mWaitingForEmployeeLegendItem
                });

            // The ONLINE status is flagged when initialization reported eNoError. On success,
            // OFFLINE is also cleared below.
            DeviceStatusHelper.UpdateDeviceStatusState(result.Condition == ConditionCodes.eNoError,
                ToolStatuses.ONLINE, mMediator, mMediator.Device.ToolId.Value);

            if (result.Condition == ConditionCodes.eNoError)
            {
                DeviceStatusHelper.UpdateDeviceStatusState(false, ToolStatuses.OFFLINE, mMediator,
                    mMediator.Device.ToolId.Value, true);
            }

            // The hardware monitor gets its own locker view model built without legend items,
            // separate from the one bound as FxLocContentVM.
            HardwareMonitor = new FxLockerVM(mMediator, mDeviceParameters?.ToolReturnSetup?.ModuleItems);

            mMediator.EventManager.GetEvent<Events.LogInStartEvent>().Subscribe(OnLogInRequested, true);

            // If the tool list is already loaded, the door colours are applied now, because
            // FxLocContentVM did not exist when the list was first built.
            if (ToolListManager.ToolsInProgress != null)
            {
                OnToolListUpdated(true);
            }

            StateChangeRequest(ToolReturnStates.Idle);
        }

        private void OnLogInCompleted(LogInCompleteData result)
        {
            // An employee-station override warning is treated as a successful login.
            if (result.Result == ConditionCodes.eNoError ||
                result.Result == ConditionCodes.eWarnEmpStationOverride)
            {
                // The session starts only if the kiosk actually entered LoggedIn, but the workflow
                // selection screen below is launched either way.
                if (StateChangeRequest(ToolReturnStates.LoggedIn))
                {
                    StartSession(result);
                }

                WcfDropOffDeviceLogInInfo dropOffInformation = new WcfDropOffDeviceLogInInfo
                {
                    Employee = mMediator.CurrentEmployee,
                    Configuration = mMediator.DeviceConfig,
                    Permissions = mMediator.CurrentEmployeePermissionsAtDevice.ToArray()
                };

                // The workflow screen gets LogOutCommandExecute as its callback, so finishing the
                // workflow requests LoggingOut.
                new KioskWorkFlowSelectVM(
                    mMediator,
                    ToolListManager.ToolDisplayCache,
                    dropOffInformation,
                    LogOutCommandExecute).Launch();
            }
            else
            {
                // A failed login returns the kiosk to Idle, which also clears the pending
                // employee.
                StateChangeRequest(ToolReturnStates.Idle);
            }
        }

        /// <summary>
        /// Performs a transition only when the current state allows it, and returns true only when
        /// the requested state or its process was entered. Requests for Unsecured, and for LoggedIn
        /// from any state other than LoggingIn or LoggingOut, change nothing and return false.
        /// </summary>
        private bool StateChangeRequest(ToolReturnStates newState)
        {
            bool success = false;
            lock (mStateLock)
            {
                if (CurrentState != ToolReturnStates.ShuttingDown)
                {
                    switch (newState)
                    {
                        case ToolReturnStates.Unsecured:
                            break;
                        case ToolReturnStates.LoggingIn:
                            // There are really only two states where login requests are valid, and the only 
                            // reason login requests are still being processed even when the device is in an 
                            // invalid state is because the request was placed into the current thread queue before the
                            // state change, whether or not the proper state applied, the request has to run until the
                            // queue clears then we can figure out what to do with the login application, for 
                            // example if it was considered an error, the software most likely hasn't time to blink
                            // the error devices, etc.
                            if (CurrentState == ToolReturnStates.Idle)
                            {
                                // Subscribes the "logged in" login-scan route as the login starts;
                                // the Idle branch publishes the matching unsubscribe.
                                mMediator.EventManager.GetEvent<Events.LogInScanRouteRequestEvent>()
                                    .Publish(new LogInScanRouteRequest(
                                        isSubscribing: true,
                                        id: "logged in",
                                        description: "ToolReturnStateManager"));

                                CurrentState = ToolReturnStates.LoggingIn;
                                // Hands the pending employee to the database login manager, which
                                // reports back through OnLogInCompleted.
                                new LogInStateManagerDb(mMediator, HardwareInterface)
                                    .StartLogIn(mPendingEmployeeLogin, OnLogInCompleted);
                                success = true;
                            }
                            else
                            {
                                mPendingEmployeeLogin = null;
                            }

                            break;
                        case ToolReturnStates.ShuttingDown:
                            // From Idle or Unsecured the shutdown runs immediately. UpdateDoorLeds
                            // runs after the state is set, so the LEDs show the red shutdown
                            // pattern.
                            if (CurrentState == ToolReturnStates.Idle ||
                                CurrentState == ToolReturnStates.Unsecured)
                            {
                                CurrentState = ToolReturnStates.ShuttingDown;
                                UpdateDoorLeds();
                                CompleteShutdown(true);
                            }
                            else if (!mShutdownRequested)
                            {
                                Log.Write("Shutdown requested, waiting until state returns to idle");
                                mShutdownRequested = true;

                                // LogOutCommandExecute calls back into this method while
                                // mStateLock is held. This works because Monitor locks in C# are
                                // reentrant on the same thread.
                                if (CurrentState == ToolReturnStates.LoggedIn &&
                                    mImmediateLogoutForShutdown)
                                {
                                    Log.Write("Logging out current user to allow shutdown");
                                    LogOutCommandExecute();
                                }
                            }

                            break;

                        case ToolReturnStates.LoggedIn:
                            if (CurrentState == ToolReturnStates.LoggingIn ||
                                CurrentState == ToolReturnStates.LoggingOut)
                            {
                                // The prompt switches to option selection, and the LEDs are
                                // refreshed for the LoggedIn pattern.
                                CurrentState = ToolReturnStates.LoggedIn;
                                UserInstructions = GUIStrings.SelectOptionPrompt;
                                success = true;
                                UpdateDoorLeds();
                            }

                            break;
                        case ToolReturnStates.LoggingOut:
                            if (CurrentState == ToolReturnStates.LoggedIn)
                            {
                                success = true;
                                StartLogOutProcess();
                            }
                            break;
                        case ToolReturnStates.Idle:
                            mPendingEmployeeLogin = null;

                            // A deferred shutdown takes over here, so the kiosk goes straight from
                            // its previous state to ShuttingDown without idling.
                            if (mShutdownRequested)
                            {
                                CurrentState = ToolReturnStates.ShuttingDown;
                                CompleteShutdown(true);
                            }
                            else
                            {
                                mMediator.EventManager.GetEvent<Events.LogInScanRouteRequestEvent>()
                                    .Publish(new LogInScanRouteRequest(
                                        isSubscribing: false,
                                        id: "logged in",
                                        description: "ToolReturnStateManager"));

                                CurrentState = ToolReturnStates.Idle;
                                UserInstructions = GUIStrings.LoginScanEmployeeBadge;
                                success = true;

                                // Re-applies any software update that was deferred while the kiosk
                                // was busy.
                                OnSoftwareUpdatePending(mSoftwareUpdatePending);
                            }

                            break;
                        case ToolReturnStates.Diagnostics:
                            // Only Idle can enter diagnostics, and the caller is told eNoError
                            // immediately.
                            if (CurrentState == ToolReturnStates.Idle)
                            {
                                CurrentState = ToolReturnStates.Diagnostics;
                                mStartDiagnosticsCallback?.Invoke(ConditionCodes.eNoError);
                                mStartDiagnosticsCallback = null;
                                success = true;
                            }
                            else if (CurrentState == ToolReturnStates.LoggedIn)
                            {
                                // From LoggedIn a logout starts instead. The request returns
                                // false, and the callback stays stored without being invoked here.
                                StartLogOutProcess();
                            }
                            else
                            {
                                Log.Write($"Current state of {mCurrentState} does not support transition to diagnostics");
                                success = false;
                                mStartDiagnosticsCallback?.Invoke(ConditionCodes.eCannotEnterToolMaintenanceState);
                                mStartDiagnosticsCallback = null;
                            }
                            break;
                    }
                }
                else
                {
                    Log.Write($"Requested state change to {newState} ignored because current state is shutting down");
                }
            }

            return success;
        }

        /// <summary>
        /// Sets LoggingOut before calling the hardware, so LoggingOut is the state the LEDs are
        /// refreshed for, and OnLogOutCompleted later finishes the logout.
        /// </summary>
        private void StartLogOutProcess()
        {
            CurrentState = ToolReturnStates.LoggingOut;
            UpdateDoorLeds();
            HardwareInterface.LogOut(
                false,
                mLoggedInWithHardwareError,
                null,
                OnLogOutCompleted);
        }

        private void CompleteShutdown(bool shutdownConfirmed)
        {
            Log.Write("Ready for shutdown");

            // Without a hardware interface, the shutdown callback is told false and cleared at
            // once.
            if (HardwareInterface != null)
            {
                HardwareInterface.Shutdown(mRemovePowerAtShutdown, mEmergencyShutdown,
                    OnDeviceSpecificShutdownResult);
            }
            else
            {
                Log.Write(Log.Type.ERROR, "No hardware interface available to shutdown, returning");
                mShutdownCallback?.Invoke(false);
                mShutdownCallback = null;
            }
        }

        private void OnDeviceSpecificShutdownResult(CommandResults result)
        {
            // The callback receives true only for CommandResults.Success.
            mShutdownCallback?.Invoke(result == CommandResults.Success);
        }

        private void OnLogOutCompleted(CommandResults result, object logOutData)
        {
            // A failing service logout is logged and does not stop the session from completing or
            // the return to Idle.
            try
            {
                Log.Write("Calling logout on service interface");
                ((IDropOffDeviceService)mMediator.ServiceInterface).LogOut();
            }
            catch (Exception e)
            {
                Log.Write(e);
            }

            CompleteSession(DateTime.UtcNow, true);
            // Going to Idle here is also where a shutdown deferred during the session gets
            // completed.
            StateChangeRequest(ToolReturnStates.Idle);
        }

        private void OnToolListUpdated(bool listRebuilt)
        {
            // Door colours and the occupancy status are recomputed only when the list was rebuilt;
            // otherwise only the LEDs are refreshed.
            if (listRebuilt)
            {
                bool allDrawersOccupied;
                lock (mLockerIndicatorLockObject)
                {
                    if (FxLocContentVM != null)
                    {
                        FxLocContentVM.ClearAllBackgroundColors();

                        bool someToolsWaitingForCourier = false;
                        bool someToolsWaitingForEmployee = false;

                        // Tools are grouped by compartment, and the first tool in each group
                        // decides its colour. For example, a compartment whose first tool has
                        // DestEmpId 12 gets the employee brush, and one whose first tool has a
                        // null DestEmpId gets the courier brush.
                        foreach (var toolsAtAddress in
                            ToolListManager.ToolsInProgress.GroupBy(
                                tip => tip.toolInProcess.Compartment))
                        {
                            if (toolsAtAddress.First().toolInProcess.DestEmpId != null)
                            {
                                someToolsWaitingForEmployee = true;
                                FxLocContentVM.SetDoorBackgroundBrush((int)toolsAtAddress.Key,
                                    mWaitingForEmployeeColorBrush);
                            }
                            else
                            {
                                someToolsWaitingForCourier = true;
                                FxLocContentVM.SetDoorBackgroundBrush((int)toolsAtAddress.Key,
                                    mWaitingForCourierColorBrush);
                            }
                        }

                        // A legend entry is hidden when no compartment uses its colour.
                        mWaitingForCourierLegendItem.IsHidden = !someToolsWaitingForCourier;
                        mWaitingForEmployeeLegendItem.IsHidden = !someToolsWaitingForEmployee;
                    }

                    var fxModuleItems = mMediator.DeviceParameters.ToolReturnSetup?
                        .GetListOfModuleItems();

                    // Determine if all drawers are occupied
                    allDrawersOccupied = fxModuleItems != null
                        && fxModuleItems.Count((item) => item.ItemType.IsDeliveryCandidate()
                            && item.Address > 0
                            && !ToolListManager.ToolsInProgress.Any((tip) => tip.toolInProcess
                                .Compartment == item.Address)) == 0;
                }

                // The status call sets or clears ACTIONREQUIRED. When it returns true, the method
                // returns before the LED refresh below.
                if (DeviceStatusHelper.UpdateDeviceStatusState(
                        allDrawersOccupied,
                        ToolStatuses.ACTIONREQUIRED,
                        mMediator,
                        mMediator.Device.ToolId.Value))
                {
                    return;
                }
            }

            UpdateDoorLeds();
        }

        private void UpdateDoorLeds()
        {
            var toolReturnHardware = mMediator.HardwareLayer?.HardwareInterface as
                ToolReturnHardware;
            // Only a tool return hardware layer with a door control interface gets LED commands;
            // otherwise the method does nothing.
            if (toolReturnHardware?.HardwareLayer.DoorControlInterface != null)
            {
                lock (mDoorLedLockObject)
                {

                    // Each LED command signals this event from its completion callback, and the
                    // method then blocks until that signal arrives or the wait times out.
                    using (var reset = new ManualResetEvent(false))
                    {
                        // A null tool list or device status counts as alerted, because `!= false`
                        // is true for null. That case, like shutdown, gives the red pattern.
                        if (mCurrentState == ToolReturnStates.ShuttingDown ||
                            ToolListManager?.DeviceStatus?.IsDeviceStatusAlerted != false)
                        {
                            DoorOperations.SetAllLeds(
                                mMediator,
                                Hardware.CommandsDralaNix.LedStatesDralaNix.RedSlowBlink,
                                Hardware.CommandsDralaNix.LedStatesDralaNix.RedSolid,
                                () =>
                                {
                                    try
                                    {
                                        // The event may already be disposed if the completion
                                        // arrives after the 5000 ms wait has given up, so the
                                        // callback checks the handle and catches any exception
                                        // from the race.
                                        if (!reset.SafeWaitHandle.IsClosed)
                                        {
                                            reset.Set();
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        Log.Write(Log.Type.ERROR, "Caught exception caused by possible race ... " +
                                    "ignoring error and continuing: " + e.Message);
                                    }
                                });
                        }
                        else if (ToolListManager.IsAllGood)
                        {
                            // While an employee is logged in and every tool is in order, the LEDs
                            // are turned off; outside a session they show solid green.
                            if (mCurrentState == ToolReturnStates.LoggedIn)
                            {
                                DoorOperations.TurnOffAllLeds(mMediator, () =>
                                {
                                    try
                                    {
                                        if (!reset.SafeWaitHandle.IsClosed)
                                        {
                                            reset.Set();
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        Log.Write(Log.Type.ERROR, "Caught exception caused by possible race ... " +
                                    "ignoring error and continuing: " + e.Message);
                                    }
                                });
                            }
                            else
                            {
                                DoorOperations.SetAllLeds(
                                    mMediator,
                                    Hardware.CommandsDralaNix.LedStatesDralaNix.GreenSolid,
                                    Hardware.CommandsDralaNix.LedStatesDralaNix.GreenSolid,
                                    () =>
                                    {
                                        try
                                        {
                                            if (!reset.SafeWaitHandle.IsClosed)
                                            {
                                                reset.Set();
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            Log.Write(Log.Type.ERROR, "Caught exception caused by possible race ... " +
                                        "ignoring error and continuing: " + e.Message);
                                        }
                                    });
                            }
                        }
                        else
                        {
                            // Amber goes to each distinct compartment that holds a tool in
                            // progress, so a compartment with three tools appears once in the
                            // list. Off is passed for the two remaining LED states.
                            DoorOperations.SetLeds(
                                mMediator,
                                ToolListManager.ToolsInProgress
                                    .Select(tip => (int)tip.toolInProcess.Compartment)
                                    .Distinct()
                                    .ToList(),
                                Hardware.CommandsDralaNix.LedStatesDralaNix.AmberSolid,
                                Hardware.CommandsDralaNix.LedStatesDralaNix.AmberSolid,
                                () =>
                                {
                                    try
                                    {
                                        if (!reset.SafeWaitHandle.IsClosed)
                                        {
                                            reset.Set();
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        Log.Write(Log.Type.ERROR, "Caught exception caused by possible race ... " +
                                    "ignoring error and continuing: " + e.Message);
                                    }
                                },
                                Hardware.CommandsDralaNix.LedStatesDralaNix.Off,
                                Hardware.CommandsDralaNix.LedStatesDralaNix.Off);
                        }

                        // After 5000 ms without a completion, the method logs a warning and
                        // continues rather than blocking the state machine.
                        if (!reset.WaitOne(5000))
                        {
                            Log.Write(Log.Type.WARNING,
                                "Timed out waiting for door LED updates ... proceed anyway");
                        }
                    }
                }
            }
        }

        protected override bool SafeToStartUpdateRestart()
        {
            // An update restart additionally requires the kiosk to be Idle, so it never interrupts
            // a login, a session or a shutdown.
            return base.SafeToStartUpdateRestart() && CurrentState == ToolReturnStates.Idle;
        }

        public override void StartSpecialDiagnosticsMode(Action<ConditionCodes> callback)
        {
            // The callback is stored before the request, because StateChangeRequest reports the
            // outcome through it.
            mStartDiagnosticsCallback = callback;
            StateChangeRequest(ToolReturnStates.Diagnostics);
        }

        public override void EndSpecialDiagnosticsMode()
        {
            lock (mStateLock)
            {
                // Clearing under the state lock stops a transition already in progress from
                // invoking a callback that the caller has abandoned.
                mStartDiagnosticsCallback = null;
            }
            
            if (mCurrentState == ToolReturnStates.Diagnostics)
            {
                StateChangeRequest(ToolReturnStates.Idle);
            }
        }

        public override void HandleInitializeError(
            ConditionInfo initError,
            bool isLogInAttempt,
            Action<ConditionCodes> resultCallback)
        {
            // The kiosk handler gets the first chance at the error, and the base handling runs
            // only when it returns false.
            if (!InitErrorHandlerKiosk.HandleHardwareInitError(
                    (ToolReturnHardware)HardwareInterface,
                    isLogInAttempt,
                    resultCallback))    
            {
                base.HandleInitializeError(initError, isLogInAttempt, resultCallback);
            }
        }
    }
}
