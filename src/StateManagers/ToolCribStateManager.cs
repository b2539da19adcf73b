using System;
using System.Data.Common;
using System.Windows.Input;
using Common;
using ToolControlDatabase;
using ToolControlDatabase.Update;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlDevice.Login;
using ToolControlDevice.OverlayControls;
using ToolControlDevice.ToolCrib;
using ToolControlGUI;
using ToolControlGUI.HardwareInterfaces;
using ToolControlGUI.Shared;
using ToolControlGUI.Tools;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.StateManagers
{
    /// <summary>
    /// The state manager of a tool crib: a counter with no hardware of its own, run by an
    /// attendant. The first badge accepted at the crib logs the attendant in (the current employee,
    /// who sees the crib's tools); each badge accepted after that starts a session for that
    /// employee (<see cref="EmployeeSessionManager"/>: the attendant issues and takes back tools,
    /// and the session ends with its commit, on inactivity, or when the next employee's badge is
    /// scanned, which then starts that employee's session). The attendant can open the
    /// administration mode (<see cref="AdminModeManager"/>) and log out while no session runs.
    /// The screen shown is <see cref="CurrentScreenManager"/>: null for the crib's home screen.
    /// </summary>
    public class ToolCribStateManager : NotifyPropertyChangedBase, IStateManager
    {
        /// <summary>The id of this manager's scan route: badges go to the session or the admin mode, not to the login.</summary>
        private const string SCAN_ROUTE_ID = nameof(ToolCribStateManager);

        private readonly IMediator mMediator;
        private readonly AbstractLogInPermissionChecker mLoginChecker;
        private readonly object mLockObject = new object();
        private IToolCribScreenManager mCurrentScreenManager;
        private bool mIsDiagnosticsMode;
        private bool mIsShuttingDown;

        //---------------------------------------------------------------------------------------------
        public ToolCribStateManager(IMediator mediator)
        {
            mMediator = mediator;

            mLoginChecker = new LogInPermissionCheckerDb(mediator);
            ToolListManager = new ToolListAttendantVM(mediator);

            MenuCommand = new AdvancedCommand(mediator.ErrorHandlerFactory, ConditionLocations.MenuCommandGeneral, HandlerType.Simple)
            {
                CanExecuteDelegate = x => CurrentScreenManager == null,
                ExecuteDelegate = x => new MainMenuVM(mMediator, () => new ToolCribSystemChangesMenuVM(mMediator).Launch(), null).Launch()
            };

            LogOutCommand = new AdvancedCommand(mediator.ErrorHandlerFactory, ConditionLocations.LogOutCommandGeneral, HandlerType.Simple)
            {
                CanExecuteDelegate = x => SupportsLogout,
                ExecuteDelegate = x => LogOutAttendant()
            };

            AdminModeCommand = new AdvancedCommand(mediator.ErrorHandlerFactory, ConditionLocations.AdminModeLogIn_InTCApp, HandlerType.Simple)
            {
                CanExecuteDelegate = x => mMediator.IsEmployeeLoggedIn && CurrentScreenManager == null,
                ExecuteDelegate = x => StartAdminMode()
            };

            mMediator.EventManager.GetEvent<Events.LogInStartEvent>().Subscribe(OnLogInStart);

            Log.Write("Tool crib ready");
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The screen shown: an employee's session, the administration mode, or null for the home screen.</summary>
        public IToolCribScreenManager CurrentScreenManager
        {
            get => mCurrentScreenManager;
            private set
            {
                if (mCurrentScreenManager != null)
                {
                    mCurrentScreenManager.IsSelected = false;
                }
                mCurrentScreenManager = value;
                if (mCurrentScreenManager != null)
                {
                    mCurrentScreenManager.IsSelected = true;
                }
                OnPropertyChanged(nameof(CurrentScreenManager));
                OnPropertyChanged(nameof(Instructions));
                OnPropertyChanged(nameof(SupportsLogout));
                ThreadHelper.RefreshCommandCanExecute();
            }
        }

        /// <summary>The text at the top of the screen: the screen's own, the session's employee, or the call to scan a badge.</summary>
        public string Instructions
        {
            get
            {
                string instructions = CurrentScreenManager?.Instructions;
                if (!string.IsNullOrEmpty(instructions))
                {
                    return instructions;
                }
                return CurrentScreenManager is EmployeeSessionManager
                    ? $"{GUIStrings.ToolCrib}: {mMediator.SessionEmployee?.DisplayName}"
                    : GUIStrings.ScanBadge;
            }
        }

        /// <summary>Opens the main menu (home screen only).</summary>
        public ICommand MenuCommand { get; }

        /// <summary>Logs the attendant out (home screen only).</summary>
        public ICommand LogOutCommand { get; }

        /// <summary>Opens the administration mode (attendant logged in, home screen only).</summary>
        public ICommand AdminModeCommand { get; }

        public string CurrentStatus => $"Attendant: {mMediator.CurrentEmployee?.Id}, screen: {CurrentScreenManager?.GetType().Name ?? "home"}, diagnostics: {mIsDiagnosticsMode}";

        public bool SupportsLogout => mMediator.IsEmployeeLoggedIn && CurrentScreenManager == null;

        public string LogOutMessage => GUIStrings.LogoutClick;

        /// <summary>The crib's tools as the attendant sees them.</summary>
        public AbstractToolDisplayListVM ToolListManager { get; }

        public bool SupportsInventory => ToolListManager != null;

        public IDisposable HardwareMonitor => null;

        public bool SupportsAudit => false;

        /// <summary>A tool crib has no hardware.</summary>
        public bool IsSimulatedHardware => false;

        /// <summary>A tool crib has no hardware.</summary>
        public IMainHwInterface HardwareInterface => null;

        //---------------------------------------------------------------------------------------------
        public bool AreThereUnsavedChanges()
        {
            return CurrentScreenManager?.AreThereUnsavedChanges() ?? false;
        }

        //---------------------------------------------------------------------------------------------
        public ConditionCodes StartAudit()
        {
            return ConditionCodes.AUDIT_NOT_SUPPORTED;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>A running session is committed before the crib shuts down; there is no hardware to wait for.</summary>
        public void Shutdown(bool removePower, bool immediateLogout, bool emergencyShutdown, bool doNotWaitForLogoutDuringShutdown, Action<bool> callback)
        {
            Log.Write($"Shutdown requested, screen: {CurrentScreenManager?.GetType().Name ?? "home"}");
            mIsShuttingDown = true;

            try
            {
                switch (CurrentScreenManager)
                {
                    case EmployeeSessionManager session:
                        session.ExecuteCommit(true);
                        break;
                    case AdminModeManager adminMode:
                        adminMode.Exit();
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }

            callback?.Invoke(true);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Nothing waits in a shutdown of the crib, so there is nothing to cancel.</summary>
        public bool CancelShutdown()
        {
            return false;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>A tool crib has no hardware to start again; its tool list is read again.</summary>
        public void Reinitialize()
        {
            Log.Write("Reinitialize: no hardware, refreshing the tool list");
            ToolListManager.Employee = mMediator.CurrentEmployee;
        }

        //---------------------------------------------------------------------------------------------
        public void StartSpecialDiagnosticsMode(Action<ConditionCodes> callback)
        {
            lock (mLockObject)
            {
                if (CurrentScreenManager != null)
                {
                    callback?.Invoke(ConditionCodes.OPERATION_REJECTED_IN_PROGRESS);
                    return;
                }
                mIsDiagnosticsMode = true;
            }
            callback?.Invoke(ConditionCodes.Successful);
        }

        //---------------------------------------------------------------------------------------------
        public void EndSpecialDiagnosticsMode()
        {
            mIsDiagnosticsMode = false;
        }

        //---------------------------------------------------------------------------------------------
        public void StartSessionDuringDiagnostics(string logMessage)
        {
            if (!mIsDiagnosticsMode)
            {
                throw new ToolControlException(new ConditionInfo(ConditionCodes.INVALID_REQUEST, ConditionLocations.TCSessionMGR_LogOut_InTCApp, "not in diagnostics mode"));
            }
            mMediator.StartSession(new LogInCompleteData { Employee = mMediator.CurrentEmployee, Result = ConditionCodes.OK, SpecialLogData = logMessage });
        }

        //---------------------------------------------------------------------------------------------
        public void EndSessionDuringDiagnostics(DateTime timeStamp)
        {
            if (!mIsDiagnosticsMode)
            {
                throw new ToolControlException(new ConditionInfo(ConditionCodes.INVALID_REQUEST, ConditionLocations.TCSessionMGR_LogOut_InTCApp, "not in diagnostics mode"));
            }
            mMediator.EndSession(timeStamp, true);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>A tool crib has no hardware, so there is no hardware initialize error; any other error is shown.</summary>
        public void HandleInitializeError(ConditionInfo error, bool isLogIn, Action<ConditionCodes> callback)
        {
            new ErrorMessageOverlayVM(error, mMediator).Launch();
            callback?.Invoke(ConditionCodes.UserUnwillingToIgnoreDeviceErrors);
        }

        //---------------------------------------------------------------------------------------------
        public void Dispose()
        {
            mMediator.EventManager.GetEvent<Events.LogInStartEvent>().Unsubscribe(OnLogInStart);
            (CurrentScreenManager as IDisposable)?.Dispose();
            mLoginChecker.Dispose();
            ToolListManager.Dispose();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>A badge was accepted: it logs the attendant in, or starts that employee's session.</summary>
        private void OnLogInStart(WcfEmployee employee)
        {
            ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.HandleEmployeeLogin, mMediator, () =>
            {
                lock (mLockObject)
                {
                    if (mIsShuttingDown || mIsDiagnosticsMode || CurrentScreenManager != null)
                    {
                        Log.Write($"Badge of employee {employee.Id} ignored: the crib is busy");
                        return;
                    }

                    if (!mMediator.IsEmployeeLoggedIn)
                    {
                        LogInAttendant(employee);
                    }
                    else
                    {
                        StartEmployeeSession(employee);
                    }
                }
            });
        }

        //---------------------------------------------------------------------------------------------
        private void LogInAttendant(WcfEmployee attendant)
        {
            bool[] permissions;
            using (DbConnection connection = DalFactory.GetDbConnection(mMediator.DbConnectionString))
            {
                connection.Open();
                permissions = new ProfileDb(connection, false).GetEmployeeCombinedPermissions(attendant.Id, mMediator.DeviceLocation.Id);
            }

            Log.Write($"Attendant {attendant.Id} ({attendant.DisplayName}) logged in");
            mMediator.SetSelectedLanguage(attendant.Language);
            mMediator.SetLoggedInEmployee(attendant, permissions);
            ToolListManager.Employee = attendant;
            mMediator.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.Success, attendant.FirstName + " " + attendant.LastName));
            OnPropertyChanged(nameof(SupportsLogout));
            ThreadHelper.RefreshCommandCanExecute();
        }

        //---------------------------------------------------------------------------------------------
        private void LogOutAttendant()
        {
            Log.Write($"Attendant {mMediator.CurrentEmployee?.Id} logged out");
            mMediator.CloseAllOverlays(OverlayFinishTypes.OverlayLogout);
            mMediator.SetLoggedOutEmployee();
            mMediator.SetSelectedLanguage(null);
            ToolListManager.Employee = mMediator.CurrentEmployee;
            mMediator.EventManager.GetEvent<Events.LogOutCompleteEvent>().Publish(new object());
            OnPropertyChanged(nameof(SupportsLogout));
            ThreadHelper.RefreshCommandCanExecute();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Starts the employee's session; badges go to the session until it ends.</summary>
        private void StartEmployeeSession(WcfEmployee employee)
        {
            Log.Write($"Crib session of employee {employee.Id} ({employee.DisplayName}) for attendant {mMediator.CurrentEmployee.Id}");
            RouteScansAwayFromLogIn(true);
            mMediator.StartSession(new LogInCompleteData { Employee = employee, Result = ConditionCodes.OK });
            CurrentScreenManager = new EmployeeSessionManager(mMediator, OnEmployeeSessionExit);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The session was committed: it ends, the home screen comes back, and a badge that ended the
        /// session is handled again (starting its employee's session).
        /// </summary>
        private void OnEmployeeSessionExit(UserScanData pendingUserScanData)
        {
            lock (mLockObject)
            {
                var session = CurrentScreenManager as EmployeeSessionManager;
                CurrentScreenManager = null;
                session?.Dispose();

                mMediator.EndSession(DateTime.UtcNow);
                RouteScansAwayFromLogIn(false);
            }

            if (pendingUserScanData != null && !mIsShuttingDown)
            {
                Log.Write("Handling the badge that ended the session");
                mMediator.EventManager.GetEvent<UserScanReceivedEvent>().Publish(pendingUserScanData);
            }
        }

        //---------------------------------------------------------------------------------------------
        private void StartAdminMode()
        {
            lock (mLockObject)
            {
                if (CurrentScreenManager != null)
                {
                    return;
                }
                Log.Write("Administration mode requested");
                RouteScansAwayFromLogIn(true);
                CurrentScreenManager = new AdminModeManager(mMediator, OnAdminModeExit);
            }
        }

        //---------------------------------------------------------------------------------------------
        private void OnAdminModeExit()
        {
            lock (mLockObject)
            {
                if (CurrentScreenManager is AdminModeManager)
                {
                    CurrentScreenManager = null;
                }
                RouteScansAwayFromLogIn(false);
            }
            Log.Write("Administration mode left");
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>While a session or the admin mode runs, the login checker leaves badges to them.</summary>
        private void RouteScansAwayFromLogIn(bool isSubscribing)
        {
            mMediator.EventManager.GetEvent<Events.LogInScanRouteRequestEvent>().Publish(
                new LogInScanRouteRequest(isSubscribing, SCAN_ROUTE_ID, "tool crib session or administration mode", null));
        }
    }
}
