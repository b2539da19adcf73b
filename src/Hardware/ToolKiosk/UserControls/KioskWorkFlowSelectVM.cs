/*
 * Serves as the kiosk's main menu for a logged-in employee, exposing one command per workflow
 * (drop-offs, courier tasks, receiving, bag handling, personal tool deletion and log out) that
 * starts the matching state manager or editor. Most workflow commands are enabled only when no
 * tool process is in progress, the employee holds the required permission and the hardware layer
 * reports login support. Activate subscribes to user scans and tip process transitions, and
 * OnFinished removes both subscriptions. Transition events set the shared mIsWorkflowActive flag,
 * which disables those workflow commands and scan handling until a completion event re-enables
 * them and recomputes HasToolsForReceive. Barcode scans that parse as an integer open a tool
 * process history overlay, replacing any previous one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Common;
using ToolControlDatabase;
using ToolControlDatabase.DisplayClasses;
using ToolControlDatabase.Update;
using ToolControlDevice.Hardware.ToolKiosk.BagReload;
using ToolControlDevice.Hardware.ToolKiosk.DeletePersonalTools;
using ToolControlDevice.Hardware.ToolKiosk.Delivery;
using ToolControlDevice.Hardware.ToolKiosk.DropOff;
using ToolControlDevice.Hardware.ToolKiosk.Pickup;
using ToolControlDevice.Hardware.ToolKiosk.ToolReceive;
using ToolControlDevice.StateManagers;
using ToolControlGUI;
using ToolControlGUI.HardwareInterfaces;
using ToolControlGUI.ServiceInterface;
using ToolControlGUI.Shared;
using ToolControlGUI.Shared.SelectorLists;
using ToolControlGUI.Tools.InProcess;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;



namespace ToolControlDevice.Hardware.ToolKiosk.UserControls
{
    public class KioskWorkFlowSelectVM : AbstractStandardDeviceOverlayVM
    {
        /// <summary>
        /// Display cache handed to most of the state managers and editors this menu starts.
        /// </summary>
        private readonly ToolDisplayCache mCache;
        /// <summary>
        /// Login details whose Employee.Id drives the database permission check and the filter for
        /// tools awaiting this employee.
        /// </summary>
        private readonly WcfDropOffDeviceLogInInfo mCurrentLoggedInInfo;
        /// <summary>
        /// Invoked by LogOutCommand; this class does not log out by itself.
        /// </summary>
        private readonly System.Action mLogOutCallback;
        /// <summary>
        /// Backing text, returned by UserInstructions only while the hardware supports login.
        /// </summary>
        private string mUserInstructions;
        private bool mHasToolsForReceive;

        public IDeviceInfo TheDeviceInfo { get; }

        public string LogOutMessage => GUIStrings.LogoutClick;

        public ICommand DropOffToolsCommand { get; }
        public ICommand DropOffOtherUserToolsCommand { get; }
        public ICommand PickUpToolsCommand { get; }
        public ICommand DeliverToolsCommand { get; }
        public ICommand ReceiveToolsCommand { get; }
        public ICommand ReloadBagsCommand { get; }
        public ICommand TrackingBagsEditorCommand { get; }
        public ICommand LogOutCommand { get; }
        public ICommand DeletePersonalToolsCommand { get; }

        public override string UserInstructions
        {
            // Any null in the chain or a false SupportsLogin returns the hardware error text
            // instead of the stored instructions.
            get => TheDeviceInfo?.HardwareLayer?.HardwareInterface?.SupportsLogin == true ? this.mUserInstructions : "*Hardware error: No Access";
            protected set
            {
                this.mUserInstructions = value;
                this.OnPropertyChanged(nameof(this.UserInstructions));
            }
        }

        /// <summary>
        /// Both permission flags are read once in the constructor and are not refreshed while the
        /// menu stays open.
        /// </summary>
        public bool HasCourierPermissions { get; }
        public bool HasDropOffForOthersPermissions { get; }

        /// <summary>
        /// True when at least one in-progress tool is addressed to the logged-in employee;
        /// ReceiveToolsCommand requires it.
        /// </summary>
        public bool HasToolsForReceive
        {
            get => this.mHasToolsForReceive;
            set
            {
                // The change notification is raised on every set, even when the value is
                // unchanged.
                this.mHasToolsForReceive = value; 
                this.OnPropertyChanged(nameof(this.HasToolsForReceive));
            }
        }

        /// <summary>
        /// Set only by OnTipProcessTransition: true after a transition with processCompleted false,
        /// false again after one with true; while true, workflow commands and barcode scans are
        /// blocked.
        /// </summary>
        private bool mIsWorkflowActive;
        /// <summary>
        /// Last history overlay opened from a scan, kept so the next scan can finish it before
        /// opening another.
        /// </summary>
        private StandardOverlayVM mCurrentToolProcessHistoryOverlay;


        public KioskWorkFlowSelectVM(IDeviceInfo info, ToolDisplayCache cache, WcfDropOffDeviceLogInInfo loggedInInfo, System.Action logOutCallback)
            : base(GUIStrings.SelectWorkFlow, info, HelpMenuKey.NoHelpFound)
        {
            this.TheDeviceInfo = info;
            this.mCache = cache;
            this.mCurrentLoggedInInfo = loggedInInfo;
            this.mLogOutCallback = logOutCallback;

            // The permission array is indexed by the enum's integer value.
            this.HasCourierPermissions = TheDeviceInfo.CurrentEmployeePermissionsAtDevice[(int) Permissions.ToolCourier];
            // The connection is opened only for this one check and disposed right after.
            using (var conn = DalFactory.GetDbConnection(this.TheDeviceInfo.DbConnectionString))
            {
                conn.Open();
                // Unlike the device permission array, this flag comes from a database check on the
                // logged-in employee's id.
                this.HasDropOffForOthersPermissions = new LocationTreeDb(conn).PermissionCheck(this.mCurrentLoggedInInfo.Employee.Id, Permissions.DropOffBehalfOfOthers);
            }

            // Computed before the commands exist, so their first CanExecute query already sees the
            // correct value.
            this.RefreshHasToolsForReceive();

            // Each CanExecute delegate reads mIsWorkflowActive and HasToolsForReceive when it is
            // evaluated, so button state follows those fields at query time.
            this.DropOffToolsCommand = new AdvancedCommand(this.TheDeviceInfo.ErrorHandlerFactory, ConditionLocations.DeviceKioskUserCtrl_DropOffToolsCommand, HandlerType.ButtonPress)
                                       {
                                           CanExecuteDelegate = _ => this.DropOffToolsCommandCanExecute(),
                                           ExecuteDelegate = _ => this.DropOffToolsCommandExecute()
                                       };
            this.DropOffOtherUserToolsCommand = new AdvancedCommand(this.TheDeviceInfo.ErrorHandlerFactory, ConditionLocations.DeviceKioskUserCtrl_DropOffOtherUserToolsCommand, HandlerType.ButtonPress)
                                                {
                                                    CanExecuteDelegate = _ => this.DropOffOtherUserToolsCommandCanExecute(),
                                                    ExecuteDelegate = _ => this.DropOffOtherUserToolsCommandExecute()
                                                };
            this.PickUpToolsCommand = new AdvancedCommand(this.TheDeviceInfo.ErrorHandlerFactory, ConditionLocations.DeviceKioskUserCtrl_PickUpToolsCommand, HandlerType.ButtonPress)
                                     {
                                         CanExecuteDelegate = _ => this.PickUpToolsCommandCanExecute(),
                                         ExecuteDelegate = _ => this.PickUpToolsCommandExecute()
                                     };
            this.DeliverToolsCommand = new AdvancedCommand(this.TheDeviceInfo.ErrorHandlerFactory, ConditionLocations.DeviceKioskUserCtrl_DeliverToolsCommand, HandlerType.ButtonPress)
                                       {
                                           CanExecuteDelegate = _ => this.DeliverToolsCommandCanExecute(),
                                           ExecuteDelegate = _ => this.DeliverToolsCommandExecute()
                                       };
            this.ReceiveToolsCommand = new AdvancedCommand(this.TheDeviceInfo.ErrorHandlerFactory, ConditionLocations.DeviceKioskUserCtrl_ReceiveToolsCommand, HandlerType.ButtonPress)
                                       {
                                           CanExecuteDelegate = _ => this.ReceiveToolsCommandCanExecute(),
                                           ExecuteDelegate = _ => this.ReceiveToolsCommandExecute()
                                       };
            this.ReloadBagsCommand = new AdvancedCommand(this.TheDeviceInfo.ErrorHandlerFactory, ConditionLocations.DeviceKioskUserCtrl_ReloadBagsCommand, HandlerType.ButtonPress)
                                       {
                                           CanExecuteDelegate = _ => this.ReloadBagsCommandCanExecute(),
                                           ExecuteDelegate = _ => this.ReloadBagsCommandExecute()
                                       };
            // Gated only on a logged-in employee, so this stays enabled even while a workflow is
            // active.
            this.TrackingBagsEditorCommand = new AdvancedCommand(this.TheDeviceInfo.ErrorHandlerFactory, ConditionLocations.DeviceKioskUserCtrl_TrackingBagEditorCommand, HandlerType.ButtonPress)
                                      {
                                          CanExecuteDelegate = x => this.TrackingBagsEditorCommandCanExecute(),
                                          ExecuteDelegate = x => this.TrackingBagsEditorCommandExecute()
                                      };
            // Log out stays enabled at all times, including during an active workflow.
            this.LogOutCommand = new AdvancedCommand(this.TheDeviceInfo.ErrorHandlerFactory, ConditionLocations.DeviceKioskUserCtrl_LogOutCommand, HandlerType.ButtonPress)
                                 {
                                     CanExecuteDelegate = _ => true,
                                     ExecuteDelegate = _ => this.LogOutCommandExecute()
                                 };
            // No permission or workflow check is applied to deleting personal tools.
            this.DeletePersonalToolsCommand = new AdvancedCommand(this.TheDeviceInfo.ErrorHandlerFactory, ConditionLocations.DeviceKioskUserCtrl_DeletePersonalToolsCommand, HandlerType.ButtonPress)
                                                                 {
                                                                     CanExecuteDelegate = _ => true,
                                                                     ExecuteDelegate = _ => this.DeletePersonalToolsCommandExecute()
                                                                 };
        }

        public override void Activate()
        {
            // Scan-ignore is raised while this menu is shown; OnFinished publishes false to lower
            // it again.
            this.TheDeviceInfo.EventManager.GetEvent<UserScanIgnoreEvent>().Publish(true);
            // Both subscriptions run on a background thread and keep a strong reference to this
            // instance, so OnFinished must unsubscribe them or the handlers stay attached.
            this.TheDeviceInfo.EventManager.GetEvent<UserScanReceivedEvent>().Subscribe(this.OnUserScanReceived, Microsoft.Practices.Composite.Presentation.Events.ThreadOption.BackgroundThread, true);
            this.TheDeviceInfo.EventManager.GetEvent<Events.TipProcessTransitionEvent>().Subscribe(this.OnTipProcessTransition, Microsoft.Practices.Composite.Presentation.Events.ThreadOption.BackgroundThread, true);
            base.Activate();
        }

        private void RefreshHasToolsForReceive()
        {
            // A null HardwareLayer also fails the pattern match and takes the error branch.
            if (this.TheDeviceInfo.HardwareLayer is ToolReturnStateManager toolReturnStateManager)
            {
                // A null ToolListManager makes the comparison false; with in-progress items
                // addressed to employees 12 and 30 and employee 12 logged in, the result is true.
                this.HasToolsForReceive = toolReturnStateManager?.ToolListManager?.ToolsInProgress.Any(x => x.Item1.DestEmpId == this.mCurrentLoggedInInfo.Employee.Id) == true;
            }
            else
            {
                Log.Write(Common.Log.Type.Error, "Expected HardwareLayer to be ToolReturnStateManager");
                this.HasToolsForReceive = false;
            }
        }

        private void OnTipProcessTransition(bool processCompleted)
        {
            // A start event (false) marks a workflow active; a completion event (true) clears it.
            this.mIsWorkflowActive = !processCompleted;

            if (processCompleted)
            {
                // A finished workflow may have changed the tools in progress, so the receive flag
                // is recomputed before button states are re-queried.
                this.RefreshHasToolsForReceive();
                ThreadHelper.RefreshCommandCanExecute();
            }
        }

        private void OnUserScanReceived(UserScanData scanData)
        {
            // Scans are dropped while a workflow runs and whenever the source is anything other
            // than a barcode.
            if (this.mIsWorkflowActive || scanData.ScanSource != UserScanSources.Barcode)
            {
                return;
            }

            Log.Write($"User Scan: {scanData.LogInfo()}");
            // The history lookup runs as a background task wrapped in the display handler for this
            // condition location.
            ThreadHelper.BackgroundTaskWithDisplayHandler(
                ConditionLocations.DeviceKioskUserCtrl_OnUserScanReceived,
                this.TheDeviceInfo,
                () =>
                {
                    // show history if we have a valid tip id scan
                    if (int.TryParse(scanData.ScanValue, out int showTipId))
                    {
                        // A scan such as "1234" parses to 1234 and its history is fetched;
                        // non-numeric values are ignored without feedback.
                        var history = new DbSyncer(this.TheDeviceInfo).StreamItem<WcfToolProcessHistory>(showTipId);
                        if (history != null)
                        {
                            // An earlier history overlay is finished first, so at most one history
                            // overlay opened here is shown at a time.
                            if (this.mCurrentToolProcessHistoryOverlay?.FinishCommand.CanExecute(null) == true)
                            {
                                this.mCurrentToolProcessHistoryOverlay.FinishCommand.Execute(null);
                            }

                            // The new overlay is remembered so the next valid scan can close it.
                            this.mCurrentToolProcessHistoryOverlay = new ToolProcessInfoVM(this.TheDeviceInfo, history).LaunchInOverlay();
                        }
                    }
                });
        }

        /// <summary>
        /// Reverses Activate: removes both subscriptions and lowers scan-ignore before the base
        /// class finishes.
        /// </summary>
        protected override void OnFinished()
        {
            this.TheDeviceInfo.EventManager.GetEvent<UserScanReceivedEvent>().Unsubscribe(this.OnUserScanReceived);
            this.TheDeviceInfo.EventManager.GetEvent<UserScanIgnoreEvent>().Publish(false);
            this.TheDeviceInfo.EventManager.GetEvent<Events.TipProcessTransitionEvent>().Unsubscribe(this.OnTipProcessTransition);

            base.OnFinished();
        }

        /// <summary>
        /// All three conditions must hold; noPermissionRequired skips only the permission lookup,
        /// not the active-workflow and login-support checks.
        /// </summary>
        private bool WorkFlowCanStart(Permissions requiredPermission, bool noPermissionRequired = false)
        {
            return !this.mIsWorkflowActive
                   && (noPermissionRequired || this.TheDeviceInfo.CurrentEmployeePermissionsAtDevice[(int)requiredPermission])
                   && this.TheDeviceInfo.HardwareLayer?.HardwareInterface?.SupportsLogin == true;
        }

        private bool DropOffToolsCommandCanExecute()
        {
            return this.WorkFlowCanStart(Permissions.ToolDropOff);
        }

        private void DropOffToolsCommandExecute()
        {
            // The logged-in device employee is passed as the owner of the tools being dropped off.
            new ToolControlDevice.Hardware.ToolKiosk.DropOff.DropOffStateManager(this.TheDeviceInfo, this.mCache, this.mCurrentLoggedInInfo, this.TheDeviceInfo.CurrentEmployee).Start();
        }

        private bool DropOffOtherUserToolsCommandCanExecute()
        {
            // Checks the device permission array, while HasDropOffForOthersPermissions comes from
            // the database check in the constructor.
            return this.WorkFlowCanStart(Permissions.DropOffBehalfOfOthers);
        }

        private void DropOffOtherUserToolsCommandExecute()
        {
            // The employee list is downloaded behind a wait screen with retry disabled, then the
            // selector is launched as a separate background task.
            new PleaseWaitVM(
                () =>
                    {
                        IEnumerable<SelectableScreenObject> employees = ServiceOperationWrapper.TryServiceOp_Exception(
                            this.TheDeviceInfo,
                            ConditionLocations.DeviceKioskUserCtrl_DropOffOtherUserToolsCommandExecute_GetEmployee,
                            () =>
                                {
                                    IAdminClientService service = this.TheDeviceInfo.ServiceInterface;
                                    // Without a service connection, a ServiceError exception
                                    // carrying the connection-required text is thrown inside the
                                    // wrapper.
                                    if (service == null)
                                    {
                                        throw new ToolControlException(new ConditionInfo(ConditionCodes.ServiceError, ConditionLocations.DeviceKioskUserCtrl_DropOffOtherUserToolsCommandExecute_GetEmployee, GUIStrings.ServiceConnectionRequired));
                                    }

                                    // The service must also implement IDropOffDeviceService; the
                                    // service call runs here, but the projection and sort are
                                    // deferred and run again on each enumeration.
                                    return from e in ((IDropOffDeviceService)service).GetEmployeesWithIssuedTools()
                                           select new SelectableScreenObject(e) into s
                                           orderby s.DisplayName
                                           select s;
                                });

                        // The spoken prompt is either the selection request or the none-available
                        // text, depending on whether any employee was returned.
                        this.TheDeviceInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.None, employees.Any() ? GUIStrings.SelectEmployeeForToolDropOff : GUIStrings.NoneAvailable));

                        ThreadHelper.BackgroundTaskWithDisplayHandler(
                            ConditionLocations.DeviceKioskUserCtrl_DropOffOtherUserToolsCommandExecute,
                            this.TheDeviceInfo,
                            () =>
                                {
                                    // The callback receives the selected items once the selector
                                    // closes.
                                    new MultiItemSelectVM(
                                        this.TheDeviceInfo,
                                        GUIStrings.SelectEmployeeForToolDropOff,
                                        employees,
                                        obj =>
                                            {
                                                // A null or empty selection is treated as a cancel
                                                // and only logged.
                                                if (obj != null && obj.Count > 0)
                                                {
                                                    // Only the first selected item is used, cast
                                                    // directly to WcfEmployee.
                                                    WcfEmployee selectedEmployee = (WcfEmployee)obj.First();
                                                    Log.Write($"User selected {selectedEmployee.Id}/{selectedEmployee.DisplayName}");

                                                    // The chosen employee, not the logged-in one, is
                                                    // passed as the owner of the tools.
                                                    new DropOffStateManager(this.TheDeviceInfo, this.mCache, this.mCurrentLoggedInInfo, selectedEmployee).Start();
                                                }
                                                else
                                                {
                                                    Log.Write("User canceled selection");
                                                }
                                            },
                                        true,
                                        false,
                                        false,
                                        5,
                                        4,
                                        false,
                                        GUIStrings.NoneAvailable,
                                        HorizontalAlignment.Center,
                                        VerticalAlignment.Center).Launch();
                                });
                    },
                GUIStrings.Downloading,
                this.TheDeviceInfo,
                ConditionLocations.DeviceKioskUserCtrl_DropOffOtherUserToolsCommand,
                enableRetry: false).Launch();
        }

        private bool PickUpToolsCommandCanExecute()
        {
            // Pickup, delivery and bag reload all require the ToolCourier permission.
            return this.WorkFlowCanStart(Permissions.ToolCourier);
        }

        private void PickUpToolsCommandExecute()
        {
            new PickupStateManager(this.TheDeviceInfo, this.mCache, this.mCurrentLoggedInInfo).Start();
        }

        private bool DeliverToolsCommandCanExecute()
        {
            return this.WorkFlowCanStart(Permissions.ToolCourier);
        }

        private void DeliverToolsCommandExecute()
        {
            new DeliveryStateManager(this.TheDeviceInfo, this.mCache).Start();
        }

        private bool ReceiveToolsCommandCanExecute()
        {
            // No permission is needed to receive, but there must be tools addressed to the
            // logged-in employee.
            return this.WorkFlowCanStart(Permissions.ToolDropOff, true) && this.HasToolsForReceive;
        }

        private void ReceiveToolsCommandExecute()
        {
            new ToolReceiveStateManager(this.TheDeviceInfo, this.mCache).Start();
        }

        private bool ReloadBagsCommandCanExecute()
        {
            return this.WorkFlowCanStart(Permissions.ToolCourier);
        }

        private void ReloadBagsCommandExecute()
        {
            new BagReloadStateManager(this.TheDeviceInfo).Start();
        }

        private bool TrackingBagsEditorCommandCanExecute()
        {
            // Only the login state is checked; the active-workflow flag and hardware support are
            // ignored here.
            return this.TheDeviceInfo.IsEmployeeLoggedIn;
        }
        private void TrackingBagsEditorCommandExecute()
        {
            // The editor is only constructed here and receives whether the employee holds
            // ManageTrackingBags.
            new TrackingBagsEditorVM(this.TheDeviceInfo, this.TheDeviceInfo.CurrentEmployeePermissionsAtDevice[(int)Permissions.ManageTrackingBags], this.TheDeviceInfo.DeviceParameters.ServiceParameters, this.mCache);
        }

        private void LogOutCommandExecute()
        {
            // Leaving the menu is left entirely to the callback supplied by the creator.
            this.mLogOutCallback();
        }

        private void DeletePersonalToolsCommandExecute()
        {
            // Starts without any permission or workflow-state check, matching the always-true
            // CanExecute.
            new DeletePersonalToolsManager(this.TheDeviceInfo, this.mCache).Start();
        }
    }
}
