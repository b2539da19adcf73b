/*
 * Base state manager shared by the device kinds. The constructor wires commands, auto-logout
 * monitor handlers and mediator subscriptions, picks the hardware interface, and starts hardware
 * initialization last. OnInitHardwareResult records the outcome in the database and checks the
 * install path and disk write cache. It then replays any software update notice that arrived while
 * initialization ran. Update prompts are gated by a flag under a lock and raised again by a
 * five-minute timer when the user delays. Subclasses fill in shutdown, cleanup, reset and
 * init-result steps through abstract hooks.
 */
using Common;
using Common.Timers;
using Microsoft.Practices.Composite.Presentation.Events;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using ToolControlDatabase;
using ToolControlDatabase.DisplayClasses;
using ToolControlDatabase.Update;
using ToolControlDevice.Hardware;
using ToolControlDevice.Hardware.BatteryStatus;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlDevice.ITNetworking;
using ToolControlDevice.Login;
using ToolControlDevice.OverlayControls;
using ToolControlGUI;
using ToolControlGUI.Employees;
using ToolControlGUI.Shared;
using ToolControlGUI.Shared.Devices;
using ToolControlGUI.Shared.SelectorButtons;
using ToolControlGUI.Tools;
using ToolControlGUI.Tools.ToolStatus;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.StateManagers
{
    /// <summary>
    /// Implements IStateManager for one device; concrete subclasses decide logout support, status
    /// text and the device-specific halves of shutdown, cleanup and initialization.
    /// </summary>
    public abstract class AbstractDeviceStateManager : NotifyPropertyChangedBase, IStateManager
    {
        protected readonly IMediator mMediator;

        /// <summary>
        /// True from the start of InitHardware until the end of OnInitHardwareResult;
        /// SafeToStartUpdateRestart refuses to prompt for an update while it is set.
        /// </summary>
        protected bool mHardwareInitializeInProgress = false;

        //Prompting user if they want to shutdown is handled outside this layer when network link is up
        protected Action<bool> mShutdownCallback;

        //Locally save the shutdown settings so they don't need to be passed around as much through various layers
        protected bool mRemovePowerAtShutdown;
        protected bool mImmediateLogoutForShutdown;
        protected bool mEmergencyShutdown;
        protected bool mDoNotWaitForLogoutDuringShutdown;

        /// <summary>
        /// Fixed at construction. When false, Setup creates no login checker, battery monitor or
        /// tool list, the connection flag stays false, and StartSession throws.
        /// </summary>
        protected readonly bool mDbAvailable;

        protected AbstractLogInPermissionChecker mLoginChecker;
        protected AutoLogoutMonitor mAutoLogoutMonitor;

        public IMainHwInterface HardwareInterface { get; protected set; }

        public IDisposable HardwareMonitor { get; protected set; }

        public IDisposable HardwareMonitorSmall { get; protected set; }

        /// <summary>
        /// Null-safe: reports false until a hardware interface has been assigned.
        /// </summary>
        public bool IsSimulatedHardware => HardwareInterface?.IsSimulator ?? false;

        public ICommand MenuCommand { get; }
        /// <summary>
        /// Sound looped when a drawer or door stays open too long; the same value is sent to stop
        /// it when the timeout condition clears.
        /// </summary>
        protected abstract SoundFiles DeviceOpenNagSound { get; }
        private bool mIsConnectedToService;
        /// <summary>
        /// Latest version string from SoftwareUpdatePendingEvent; null or empty means nothing is
        /// pending. It is kept after a prompt so the delay timer and the end of hardware
        /// initialization can raise it again.
        /// </summary>
        protected string mSoftwareUpdatePending;
        /// <summary>
        /// Set while an update prompt is open or its delay timer runs; it blocks further prompts
        /// until the timer clears it.
        /// </summary>
        protected bool mSoftwareUpdateDelayed;
        /// <summary>
        /// Guards the check-and-set of mSoftwareUpdateDelayed so two notices cannot both open a
        /// prompt.
        /// </summary>
        private readonly object mSoftwareUpdateLockObject = new object();

        /// <summary>
        /// Order matters: Setup creates the helpers before BatteryMonitor receives the hardware
        /// interface, and InitHardware runs after all subscriptions so its result callback finds
        /// them in place. testMode is used only by the hardware factory.
        /// </summary>
        protected AbstractDeviceStateManager(IMediator mediator, WcfDeviceParameters deviceParameters, bool dbAvailable = true, bool testMode = false)
        {
            mMediator = mediator;

            //Not yet available for all device types
            mDbAvailable = dbAvailable;
            // Virtual call from the constructor, so a subclass override runs before that
            // subclass's own constructor body.
            Setup();

            // Always executable; opens the main menu built from the hardware interface's menu
            // providers.
            MenuCommand = new AdvancedCommand(mediator.ErrorHandlerFactory, ConditionLocations.MenuCommandGeneral, HandlerType.Simple)
            {
                CanExecuteDelegate = x => true,
                ExecuteDelegate = x => MenuCommandExecute(),
            };

            // CanExecute follows the subclass's SupportsLogout, which OnInactivityTimeout also
            // checks before logging out.
            LogOutCommand = new AdvancedCommand(mediator.ErrorHandlerFactory, ConditionLocations.LogOutCommandGeneral, HandlerType.Simple)
            {
                CanExecuteDelegate = x => SupportsLogout,
                ExecuteDelegate = x => LogOutCommandExecute()
            };

            //Registration and handling of device state events
            mAutoLogoutMonitor = new AutoLogoutMonitor(mMediator);

            mAutoLogoutMonitor.InactivityTimeoutEvent += OnInactivityTimeout;
            mAutoLogoutMonitor.DrawerOrDoorOpenTimeoutEvent += OnDeviceOpenTimeout;
            mAutoLogoutMonitor.TimeoutConditionClearedEvent += OnAutoLogoutTimeoutConditionCleared;

            mMediator.EventManager.GetEvent<Events.SoftwareUpdatePendingEvent>().Subscribe(OnSoftwareUpdatePending);
            // Battery and tool updates are handled on a background thread, and the trailing true
            // keeps a strong reference to the handler in the event aggregator, so Dispose must
            // unsubscribe them.
            mMediator.EventManager.GetEvent<Events.BatteryStatusUpdatedEvent>().Subscribe(OnBatteryStatusUpdated, ThreadOption.BackgroundThread, true);
            mMediator.EventManager.GetEvent<ToolUpdateEvent>().Subscribe(OnToolUpdated, ThreadOption.BackgroundThread, true);

            HardwareInterface = DeviceHardwareFactory.GetMainHwInterface(mMediator, deviceParameters, testMode);
            // BatteryMonitor exists only if Setup created it, so the hardware interface is passed
            // on only in that case.
            BatteryMonitor?.SetHardwareInterface(HardwareInterface);

            RefreshIsConnectedToService();

            //Only Initialize this hardware type last to avoid timing difficulties (the cache operations are dependent on events triggered during hardware init)
            InitHardware();
        }

        /// <summary>
        /// Builds the database-backed helpers only when a database is available; otherwise they
        /// stay null, SupportsInventory is false and the null-conditional calls elsewhere do
        /// nothing.
        /// </summary>
        protected virtual void Setup()
        {
            if (mDbAvailable)
            {
                mLoginChecker = new LogInPermissionCheckerDb(mMediator);
                BatteryMonitor = new BatteryStatusMonitor(mMediator);
                ToolListManager = new ToolListDeviceVM(mMediator);
            }
        }

        /// <summary>
        /// Unsubscribes the mediator events, disposes owned helpers and monitors, and detaches the
        /// auto-logout handlers before disposing that monitor; subclass cleanup runs last.
        /// </summary>
        public virtual void Dispose()
        {
            mMediator.EventManager.GetEvent<ToolUpdateEvent>().Unsubscribe(OnToolUpdated);
            mMediator.EventManager.GetEvent<Events.BatteryStatusUpdatedEvent>().Unsubscribe(OnBatteryStatusUpdated);
            mMediator.EventManager.GetEvent<Events.SoftwareUpdatePendingEvent>().Unsubscribe(OnSoftwareUpdatePending);
            ToolListManager?.Dispose();
            (BatteryMonitor as IDisposable)?.Dispose();
            mLoginChecker?.Dispose();
            if (mAutoLogoutMonitor != null)
            {
                mAutoLogoutMonitor.DrawerOrDoorOpenTimeoutEvent -= OnDeviceOpenTimeout;
                mAutoLogoutMonitor.InactivityTimeoutEvent -= OnInactivityTimeout;
                mAutoLogoutMonitor.TimeoutConditionClearedEvent -= OnAutoLogoutTimeoutConditionCleared;
                mAutoLogoutMonitor.Dispose();
            }
            HardwareMonitor?.Dispose();
            HardwareMonitorSmall?.Dispose();
            DeviceSpecificDispose();
        }

        /// <summary>
        /// Always false: device state holds no unsaved edits.
        /// </summary>
        public bool AreThereUnsavedChanges()
        {
            return false;
        }

        /// <summary>
        /// Stores the request settings in fields for the subclass to read, then hands control to
        /// DeviceSpecificShutdown; the callback is kept for the subclass to invoke.
        /// </summary>
        public void Shutdown(bool removePower, bool immediateLogout, bool emergencyShutdown, bool doNotWaitForLogoutDuringShutdown, Action<bool> callback)
        {
            Log.Write($"Shutdown requested, removePower: {removePower} immediateLogout: {immediateLogout} emergencyShutdown: {emergencyShutdown}");
            mShutdownCallback = callback;
            mRemovePowerAtShutdown = removePower;
            mEmergencyShutdown = emergencyShutdown;
            mImmediateLogoutForShutdown = immediateLogout;
            mDoNotWaitForLogoutDuringShutdown = doNotWaitForLogoutDuringShutdown;
            DeviceSpecificShutdown();
        }

        /// <summary>
        /// Clears the stored callback and power-removal flag only if the subclass reports the
        /// cancel succeeded; the other stored shutdown flags keep their values.
        /// </summary>
        public bool CancelShutdown()
        {
            bool isCancelled = DeviceSpecificCancelShutdown();
            if (isCancelled)
            {
                mShutdownCallback = null;
                mRemovePowerAtShutdown = false;
            }
            return isCancelled;
        }

        /// <summary>
        /// Raises PropertyChanged only on an actual change, so repeated refreshes with the same
        /// result notify no one.
        /// </summary>
        public bool IsConnectedToService
        {
            get => mIsConnectedToService;

            set
            {
                if (value != mIsConnectedToService)
                {
                    mIsConnectedToService = value;
                    OnPropertyChanged(nameof(IsConnectedToService));
                }
            }
        }

        /// <summary>
        /// Re-evaluates the connection state only when this device's own tool id is among the
        /// updated ids; with no tool id every update is ignored.
        /// </summary>
        private void OnToolUpdated(List<int> updatedToolIds)
        {
            if (mMediator.Device?.ToolId != null)
            {
                if (updatedToolIds.Contains((int)mMediator.Device.ToolId))
                {
                    RefreshIsConnectedToService();
                }
            }
        }

        /// <summary>
        /// Connected means the device's tool does not carry the lost-communications status in the
        /// database; without a database the device is always shown as disconnected.
        /// </summary>
        private void RefreshIsConnectedToService()
        {
            if (mDbAvailable)
            {
                IsConnectedToService = !DeviceStatusHelper.HasStatus(mMediator, (int)mMediator.Device.ToolId, ToolStatuses.StatusLostCommunications);
            }
            else
            {
                IsConnectedToService = false;
            }
        }

        /// <summary>
        /// Runs the subclass state reset, then subclass cleanup, then starts hardware
        /// initialization again; the base helpers and subscriptions are kept.
        /// </summary>
        public void Reinitialize()
        {
            ResetStateMachineToInitialize();
            DeviceSpecificDispose();
            InitHardware();
        }

        /// <summary>
        /// Sets the in-progress flag before Initialize, so an update notice arriving during
        /// initialization waits until OnInitHardwareResult clears it.
        /// </summary>
        private void InitHardware()
        {
            mHardwareInitializeInProgress = true;
            HardwareInterface.Initialize(OnInitHardwareResult);
        }

        /// <summary>
        /// At a login attempt the user chooses whether to continue despite the error, and the reply
        /// maps to IgnoreDeviceCondition or UserUnwillingToIgnoreDeviceErrors. Otherwise only an
        /// error overlay is shown and resultCallback is not used, which is why OnInitHardwareResult
        /// passes null.
        /// </summary>
        public virtual void HandleInitializeError(ConditionInfo initError, bool isLogInAttempt, Action<ConditionCodes> resultCallback)
        {
            if (isLogInAttempt)
            {
                new DialogOverlayVM(
                    GUIStrings.HardwareErrorAtLoginAttempt + "\n" +
                    GUIStrings.LogInWithErrorPrompt + "\n\n" +
                    "(" + initError.DevInfo() + ")",
                    mMediator,
                    response => resultCallback(response ? ConditionCodes.IgnoreDeviceCondition : ConditionCodes.UserUnwillingToIgnoreDeviceErrors),
                    15)
                    .Launch();
            }
            else
            {
                new ErrorMessageOverlayVM(initError, mMediator).Launch();
            }
        }

        /// <summary>
        /// Subclass handling runs first; then a failure is logged and shown, the database is
        /// updated, environment checks run, and finally any pending update is replayed.
        /// </summary>
        private void OnInitHardwareResult(ConditionInfo result)
        {
            OnInitHardwareResultSpecific(result);

            // Any condition other than NoWarningOrError counts as a failure.
            bool success = result.Condition == ConditionCodes.NoWarningOrError;

            if (!success)
            {
                Log.Write("Initialize failure: " + result.DevInfo());
                HandleInitializeError(result, false, null);
            }

            if (mDbAvailable)
            {
                // Passes !success so the not-functioning status follows the outcome of this
                // initialization.
                DeviceStatusHelper.UpdateDeviceStatusState(!success, ToolStatuses.StatusNotFunctioning, mMediator, (int)mMediator.Device.ToolId, false, true);
                
                if (success)
                {
                    // Equipment information is written only after a successful initialization,
                    // with hardware info supplied through a delegate.
                    DeviceDb.UpdateEquipmentInformation(mMediator.DbConnectionString, mMediator.Device, null, null, () => HardwareInterface.HwInfo);
                }
            }

            //Test whether the CPU-controlled storage has been configured in the same location where this executable exists - common problem with bulk device re-imaging.
            try
            {
                string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string executingPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

                // Example: an executable under the local application data folder only logs a
                // confirmation; one elsewhere is an error with a user message, unless simulated
                // hardware or an attached debugger reduces it to an info log.
                if (executingPath.StartsWith(appDataPath))
                {
                    Log.Write($"Confirmed application data path contained in executing path {executingPath}");
                }
                else if ((mMediator.HardwareLayer?.IsSimulatedHardware ?? false) || Debugger.IsAttached)
                {
                    //Don't annoy devs with false positives, but explicitly log
                    Log.Write(Log.Type.Info, $"Application data path {appDataPath} NOT contained in executing path {executingPath}\nSuppressing notification due to emulator or debugger");
                }
                else
                {
                    Log.Write(Log.Type.Error, $"Application data path {appDataPath} NOT contained in executing path {executingPath}");
                    new MessageOverlayVM(GUIStrings.ApplicationStartUserPathMismatchError, mMediator).Launch();
                }
            }
            catch (Exception e)
            {
                Log.Write(Log.Type.Error, $"Failed to confirm application data path matches start path: {e}");
            }

            // Failures here are logged and swallowed so the rest of the handling, including
            // clearing the in-progress flag, still runs.
            try
            {
                if (mMediator.GuiType.DoesGuiTypeSoftwareControlOS())
                {
                    if (mMediator.ConfigOverrides.SkipDeviceHardDriveCacheSettingsCheck)
                    {
                        Log.Write(Log.Type.Info, "Bypassing hard disk write cache check due to config override settings");
                    }
                    else
                    {
                        HardDriveCacheDiagnostics.CheckAndRepairCache(mMediator);
                    }
                }
                else
                {
                    Log.Write($"Bypassing hard disk write cache check since GuiType does not control its own OS");
                }
            }
            catch (Exception e)
            {
                Log.Write(e);
            }

            // Cleared only after every check; then the last received update notice is replayed,
            // which does nothing if it is null or empty.
            mHardwareInitializeInProgress = false;
            OnSoftwareUpdatePending(mSoftwareUpdatePending);
        }

        /// <summary>
        /// Stores the newest version before taking the lock, so a later notice replaces an earlier
        /// one even while a prompt is delayed. A prompt opens only when none is active, a version
        /// is pending and the subclass says it is safe; otherwise the version waits for the next
        /// call.
        /// </summary>
        protected void OnSoftwareUpdatePending(string newSoftwareVersion)
        {
            mSoftwareUpdatePending = newSoftwareVersion;
            lock (mSoftwareUpdateLockObject)
            {
                if (!mSoftwareUpdateDelayed && !String.IsNullOrEmpty(mSoftwareUpdatePending)) //Always leave the first (most recent) software update notification pending
                {
                    Log.Write($"Software update pending to version {newSoftwareVersion}");
                    if (SafeToStartUpdateRestart())
                    {
                        // Set before the overlay opens so a concurrent notice cannot open a second
                        // prompt.
                        mSoftwareUpdateDelayed = true;
                        // Publishes the login scan route request with true while the prompt is
                        // shown; the delay path publishes the same request with false.
                        mMediator.EventManager.GetEvent<Events.LogInScanRouteRequestEvent>().Publish(new LogInScanRouteRequest(true, "software update prompt", "AbstractDeviceStateManager"));
                        mMediator.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.SoftwareUpdatePending)); //Single repetition
                        // The last argument is ten minutes in seconds; the user's reply goes to
                        // OnSoftwareUpdateResponse.
                        new DialogOverlayVM(GUIStrings.SoftwareUpdatePending + "\n" + $"(9.6.6.0508 🡆 {newSoftwareVersion})", mMediator, OnSoftwareUpdateResponse, GUIStrings.DelayRestart, GUIStrings.Update, 10/*min*/ * 60/*s*/).Launch();
                    }
                }
            }
        }

        /// <summary>
        /// Safe only when the session employee is the locked placeholder employee and hardware
        /// initialization is not running.
        /// </summary>
        protected virtual bool SafeToStartUpdateRestart()
        {
            return mMediator.SessionEmployee.Id == EmployeeDefaults.EmployeeLocked.Id && !mHardwareInitializeInProgress;
        }

        /// <summary>
        /// A delay reverses the route request and starts a one-shot timer; accepting publishes a
        /// software-update shutdown request carrying the pending version.
        /// </summary>
        protected virtual void OnSoftwareUpdateResponse(bool delayRestart)
        {
            Log.Write($"User response for delay restart: {delayRestart}");
            if (delayRestart)
            {
                mMediator.EventManager.GetEvent<Events.LogInScanRouteRequestEvent>().Publish(new LogInScanRouteRequest(false, "software update prompt", "AbstractDeviceStateManager"));
                // 5 × 60 × 1000 = 300000 ms; mSoftwareUpdateDelayed stays true until the timer
                // fires, so no new prompt opens in between.
                new OneShotTimer(OnSoftwareUpdateDelayTimerElapsed, 5/*min*/ * 60/*s*/ * 1000/*ms*/).Start();
            }
            else
            {
                mMediator.EventManager.GetEvent<ShutdownRequestEvent>().Publish(new ShutdownRequestInfo(ShutdownTypes.SoftwareUpdate, "Device software update", mSoftwareUpdatePending, false, null));
            }
        }

        /// <summary>
        /// Disposes its own timer, clears the delay flag and replays the pending version, so the
        /// prompt returns if it is still safe.
        /// </summary>
        private void OnSoftwareUpdateDelayTimerElapsed(AbstractTimer timer)
        {
            Log.Write("Software update delay timer elapsed");
            timer.Dispose();
            mSoftwareUpdateDelayed = false;
            OnSoftwareUpdatePending(mSoftwareUpdatePending);
        }

        /// <summary>
        /// Audit is off by default, and StartAudit reports ConditionUnchanged unless a subclass
        /// overrides both.
        /// </summary>
        public virtual bool SupportsAudit => false;

        public virtual ConditionCodes StartAudit()
        {
            return ConditionCodes.ConditionUnchanged;
        }

        /// <summary>
        /// Plays a nag sound on inactivity, then logs out only if the subclass currently allows
        /// logout.
        /// </summary>
        private void OnInactivityTimeout()
        {
            mMediator.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.Nag10));
            if (LogOutCommand.CanExecute(null))
            {
                LogOutCommand.Execute(null);
            }
        }

        /// <summary>
        /// Loops the device-specific nag sound; OnAutoLogoutTimeoutConditionCleared asks for it to
        /// stop.
        /// </summary>
        private void OnDeviceOpenTimeout()
        {
            mMediator.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(DeviceOpenNagSound, null, SoundInfo.PlayOptions.LoopSound));
        }

        /// <summary>
        /// Needs a database: combined permissions are read for the employee at this device's
        /// inventory location, with -1 when there is no employee. Unless hardware was bypassed, the
        /// Locked flag is cleared in memory and in the database. The mediator then records the
        /// employee and permissions before the session starts.
        /// </summary>
        protected void StartSession(LogInCompleteData logInData)
        {
            bool[] permissions;
            if (mDbAvailable)
            {
                using (var conn = DalFactory.GetDbConnection(mMediator.DbConnectionString))
                {
                    conn.Open();
                    permissions = new ProfileDb(conn)
                        .GetEmployeeCombinedPermissions(logInData.Employee?.Id ?? -1, mMediator.Device.InventoryLocationId /*effectively nothing if employee == null*/);
                    if (!logInData.HardwareBypassed)
                    {
                        //Reset the device Lock setting in the Device and in the DB (closing the drawer with a new checkout should re-Lock automatically)
                        mMediator.Device.Locked = false;
                        new DeviceParametersDb(conn).UpdateSingleParameter(ParameterNamesDevice.Locked, parameterValue: "false");
                    }
                }
            }
            else
            {
                throw new NotSupportedException("db not available for session start");
            }
            mMediator.SetLoggedInEmployee(logInData.Employee, permissions);
            mMediator.StartSession(logInData);
        }

        /// <summary>
        /// Plays the lock sound and, when the device was locked and a database exists, marks it
        /// Locked in memory and in the database. The mediator ends the session and logs out in
        /// every case.
        /// </summary>
        protected void CompleteSession(DateTime timeStamp, bool deviceWasLocked)
        {
            mMediator.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.Lock));
            if (mDbAvailable & deviceWasLocked)
            {
                using (var conn = DalFactory.GetDbConnection(mMediator.DbConnectionString))
                {
                    conn.Open();
                    //Lock the device in the DB so that it can readily be returned to use (session end is here when the Login window is active and the device is being unused intentionally)
                    mMediator.Device.Locked = true;
                    new DeviceParametersDb(conn).UpdateSingleParameter(ParameterNamesDevice.Locked, parameterValue: "true");
                }
            }
            mMediator.EndSession(timeStamp);
            mMediator.SetLoggedOutEmployee();
        }

        /// <summary>
        /// Base versions throw; a subclass that supports diagnostics sessions overrides both.
        /// </summary>
        public virtual void StartSessionDuringDiagnostics(string logMessage)
        {
            throw new NotSupportedException("Specific state manager instance must override this method");
        }

        public virtual void EndSessionDuringDiagnostics(DateTime timeStamp)
        {
            throw new NotSupportedException("Specific state manager instance must override this method");
        }

        private void MenuCommandExecute()
        {
            new MainMenuVM(mMediator, HardwareInterface.SystemChangesMenuProvider, HardwareInterface.TroubleshootingMenuProvider).Launch();
        }

        public abstract bool SupportsLogout { get; protected set; }
        public ICommand LogOutCommand { get; }
        protected abstract void LogOutCommandExecute();
        public abstract string CurrentStatus { get; }
        public abstract string LogOutMessage { get; }
        public AbstractToolDisplayListVM ToolListManager { get; protected set; }
        /// <summary>
        /// True exactly when a tool list manager has been created.
        /// </summary>
        public bool SupportsInventory => ToolListManager != null;

        public BatteryStatusMonitor BatteryMonitor { get; protected set; }
        
        /// <summary>
        /// Exceptions from the battery monitor are logged and swallowed so the background event
        /// handler does not fail.
        /// </summary>
        protected virtual void OnBatteryStatusUpdated(BatteryControlStatus newStatus)
        {
            try
            {
                BatteryMonitor?.BatteryStatusUpdated(newStatus);
            }
            catch (Exception e)
            {
                Log.Write(e);
            }
        }
        /// <summary>
        /// Runs after Shutdown has stored the request settings in the base fields.
        /// </summary>
        protected abstract void DeviceSpecificShutdown();

        /// <summary>
        /// A true result makes CancelShutdown clear the stored callback and power-removal flag.
        /// </summary>
        protected abstract bool DeviceSpecificCancelShutdown();

        /// <summary>
        /// Called at the end of Dispose and also from Reinitialize before InitHardware runs again.
        /// </summary>
        protected abstract void DeviceSpecificDispose();

        protected abstract void ResetStateMachineToInitialize();

        /// <summary>
        /// Runs first in OnInitHardwareResult, before the base class logs or records the outcome.
        /// </summary>
        protected abstract void OnInitHardwareResultSpecific(ConditionInfo result);

        public abstract void StartSpecialDiagnosticsMode(Action<ConditionCodes> callback);
        public abstract void EndSpecialDiagnosticsMode();

        /// <summary>
        /// Stops the nag sound started by OnDeviceOpenTimeout.
        /// </summary>
        private void OnAutoLogoutTimeoutConditionCleared()
        {
            mMediator.EventManager.GetEvent<SoundStopNagRequestEvent>().Publish(DeviceOpenNagSound);
        }
    }
}
