/*
 * Runs the tool crib's administration mode. It creates one screen manager per admin tab on first
 * use, tracks which one is current, and keeps that manager's selected flag in step with its own.
 * The constructor wires the change-current-location command, subscribes to current-location
 * updates so it can recompute LocalModeEnabled, and runs an admin login check; if that check fails
 * or is cancelled, it calls Exit straight away. Exit disposes only the tab managers that were
 * created, unsubscribes, clears the current location and then invokes the caller's exit callback.
 */
namespace ToolControlDevice.ToolCrib
{
    using Common;
    using Microsoft.Practices.Composite.Presentation.Events;
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using ToolControlGUI;
    using ToolControlGUI.AdminClient;
    using ToolControlGUI.Employees;
    using ToolControlGUI.Employees.Groups;
    using ToolControlGUI.History;
    using ToolControlGUI.Locations;
    using ToolControlGUI.MasterTools;
    using ToolControlGUI.Reports;
    using ToolControlGUI.Reports.ToolState;
    using ToolControlGUI.ServiceInterface;
    using ToolControlGUI.Shared;
    using ToolControlSystem;
    using ToolControlSystem.DisplayClasses;
    using ToolControlSystem.Enums;
    using ToolControlSystem.LocalizedText;
    using ToolControlSystem.Wcf;
    using ToolControlDatabase;
    using ToolControlDatabase.Getters;
    using ToolControlDatabase.Update;

    public class AdminModeManager : NotifyPropertyChangedBase, IToolCribScreenManager
    {
        private bool mIsSelected;
        private bool mLocalModeEnabled;
        /// <summary>
        /// Active admin tab; its IsSelected mirrors this manager's IsSelected, kept in sync by both
        /// setters below.
        /// </summary>
        private IAdminTabItem mCurrentScreenManager;
        private MasterToolsManager mMasterToolsManager;
        private ToolStatesVM mToolStatesManager;
        private LocationsManager mLocationsManager;
        private EmployeesManager mEmployeesManager;
        private GroupsManager mGroupsManager;
        private HistoryVM mHistoryManager;
        private ReportsManager mReportsManager;
        /// <summary>
        /// Invoked as the very last step of Exit, after all teardown; a null callback is tolerated.
        /// </summary>
        public Action mExitCallback;

        public IDeviceInfo Info { get; }

        public bool IsSelected
        {
            get => this.mIsSelected;
            set
            {
                // The new value is pushed down to the current tab manager, so selecting or
                // deselecting admin mode also selects or deselects the active tab.
                this.mIsSelected = value;
                if (this.mCurrentScreenManager != null)
                {
                    this.mCurrentScreenManager.IsSelected = value;
                }
            }
        }

        public ICommand UpdateCurrentLocationCommand { get; }
        public TabItem SelectedTabItem { get; set; }
        public string Instructions => ToolControlSystem.LocalizedText.GUIStrings.AdministrationMode;

        public bool LocalModeEnabled
        {
            get => this.mLocalModeEnabled;
            set
            {
                // Notifies only on a real change, so repeated location events that give the same
                // result don't re-notify bindings.
                if (value != this.mLocalModeEnabled)
                {
                    this.mLocalModeEnabled = value;
                    this.OnPropertyChanged("LocalModeEnabled");
                }
            }
        }

        public IAdminTabItem CurrentScreenManager
        {
            get => this.mCurrentScreenManager;
            set
            {
                // The outgoing manager is deselected before the incoming one inherits this
                // manager's selection state, so a tab left behind is not still marked selected.
                if (this.mCurrentScreenManager != value)
                {
                    if (this.mCurrentScreenManager != null)
                    {
                        this.mCurrentScreenManager.IsSelected = false;
                    }

                    this.mCurrentScreenManager = value;
                    if (this.mCurrentScreenManager != null)
                    {
                        this.mCurrentScreenManager.IsSelected = this.IsSelected;
                    }
                }
            }
        }

        /// <summary>
        /// Each tab manager is built from Info on first access and cached until Exit disposes it
        /// and nulls the field; the next access after Exit builds a fresh instance.
        /// </summary>
        public MasterToolsManager MasterToolsManager
            => this.mMasterToolsManager ??= new MasterToolsManager(Info, true);

        public ToolStatesVM ToolStatesManager
        {
            get => this.mToolStatesManager ??= new ToolStatesVM(Info);

            private set
            {
                this.mToolStatesManager = value;
                this.OnPropertyChanged("ToolStatesManager");
            }
        }

        public LocationsManager LocationsManager => this.mLocationsManager ??= new LocationsManager(Info);

        public EmployeesManager EmployeesManager => this.mEmployeesManager ??= new EmployeesManager(Info);
        public GroupsManager GroupsManager => this.mGroupsManager ??= new GroupsManager(Info);
        public HistoryVM HistoryManager => this.mHistoryManager ??= new HistoryVM(Info);
        public ReportsManager ReportsManager => this.mReportsManager ??= new ReportsManager(Info);

        public AdminModeManager(IDeviceInfo info, Action exitCallback)
        {
            this.Info = info;
            this.mExitCallback = exitCallback;
            // Failures are reported through the device error handler factory under the admin
            // select-location condition; the command stays disabled while the current tab has
            // unsaved changes.
            this.UpdateCurrentLocationCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.AdminSelectNewCurrentLocation_InTCApp, HandlerType.HardwareWarnings, true)
            {
                ExecuteDelegate = _ => ExecuteUpdateCurrentLocation(),
                CanExecuteDelegate = _ => CanExecuteUpdateCurrentLocation(),
            };

            // Subscribed on a background thread with a strong reference kept, so the handler runs
            // off the UI thread and this instance stays referenced by the event until Exit
            // unsubscribes.
            this.Info.EventManager.GetEvent<ToolControlGUI.CurrentLocationUpdatedEvent>().Subscribe(this.OnCurrentLocationUpdated, ThreadOption.BackgroundThread, true);
            // Called once directly so LocalModeEnabled reflects the location already current; the
            // handler ignores its argument, so null is fine.
            this.OnCurrentLocationUpdated(null);

            // The login check runs after the subscription is in place, because a failed login
            // calls Exit, which unsubscribes.
            this.LogInCheck();
        }

        /// <summary>
        /// Reads the backing fields rather than the lazy properties, so no manager is created just
        /// to be disposed; each field is nulled afterwards.
        /// </summary>
        public void Exit()
        {
            var masterToolsManager = this.mMasterToolsManager;
            if (masterToolsManager != null)
            {
                masterToolsManager.Dispose();
                this.mMasterToolsManager = null;
            }

            if (this.mToolStatesManager != null)
            {
                this.mToolStatesManager.Dispose();
                this.mToolStatesManager = null;
            }

            if (this.mEmployeesManager != null)
            {
                this.mEmployeesManager.Dispose();
                this.mEmployeesManager = null;
            }

            if (this.mLocationsManager != null)
            {
                this.mLocationsManager.Dispose();
                this.mLocationsManager = null;
            }

            if (this.mGroupsManager != null)
            {
                this.mGroupsManager.Dispose();
                this.mGroupsManager = null;
            }

            if (this.mHistoryManager != null)
            {
                this.mHistoryManager.Dispose();
                this.mHistoryManager = null;
            }

            if (this.mReportsManager != null)
            {
                this.mReportsManager.Dispose();
                this.mReportsManager = null;
            }

            this.Info.EventManager.GetEvent<ToolControlGUI.CurrentLocationUpdatedEvent>().Unsubscribe(this.OnCurrentLocationUpdated);
            // Unsubscribing first means this manager's own handler does not run for this clearing
            // of the location.
            this.Info.UpdateCurrentLocation(null);

            var exitCallback = this.mExitCallback;
            exitCallback?.Invoke();
        }

        public bool AreThereUnsavedChanges()
        {
            if (this.SelectedTabItem != null)
            {
                // Unsaved state comes from the selected tab's content view model; a missing
                // content, non-FrameworkElement content or a DataContext that is not an
                // IAdminTabItem all count as no changes.
                return (this.SelectedTabItem.Content as FrameworkElement)?.DataContext is IAdminTabItem screenManager &&
                       screenManager.IsChanged;
            }

            return false;
        }

        /// <summary>
        /// Ignores the payload and reads Info.CurrentLocation instead; local mode is on when the
        /// location tree reports the current location (Id2) as a descendant of the device location
        /// (Id1). The connection lives only for this call.
        /// </summary>
        private void OnCurrentLocationUpdated(WcfLocation location)
        {
            using var dbConnection = DalFactory.GetDbConnection(this.Info.DbConnectionString);
            dbConnection.Open();

            var locationTreeDb = new LocationTreeDb(dbConnection);
            this.LocalModeEnabled = locationTreeDb.IsDescendant(new WcfIdRelation
            {
                Id1 = this.Info.DeviceLocation.Id,
                Id2 = this.Info.CurrentLocation.Id
            });
        }

        private void LogInCheck()
        {
            ServiceHelper.AdminLoginCheck(this.Info, ConditionLocations.AdminModeLogIn_InTCApp, null, (condition) =>
            {
                // Any condition other than Login_Success, a cancelled prompt included, plays the
                // failure sound and leaves admin mode.
                if (condition != ConditionCodes.Login_Success)
                {
                    Log.Write($"Login failed or cancelled, leaving admin mode: {condition}");
                    this.Info.EventManager.GetEvent<ToolControlGUI.SoundRequestEvent>().Publish(
                        new SoundInfo(SoundFiles.LoginFailed, null, 0));
                    this.Exit();
                }
            });
        }

        private void ExecuteUpdateCurrentLocation()
        {
            // The picker opens preselected on the current location, and the chosen node comes back
            // through OnNewLocationPicked.
            new LocationTreePickerOverlayVM(this.Info, GUIStrings.SelectHomeLocation, this.Info.CurrentLocation.Id, this.OnNewLocationPicked).Launch();
        }

        private bool CanExecuteUpdateCurrentLocation()
        {
            // True when there is no current tab or the current tab has no unsaved changes; the
            // negated property pattern also matches null.
            return this.CurrentScreenManager is not { IsChanged: true };
        }

        private void OnNewLocationPicked(LocationTreeDisplay obj)
        {
            // A null result leaves the current location unchanged.
            if (obj == null)
            {
                return;
            }

            using var dbConnection = DalFactory.GetDbConnection(this.Info.DbConnectionString);
            dbConnection.Open();

            var locationGetter = new WcfLocationGetter(dbConnection);
            // The full location is reloaded by primary key from the picked node's Id before it is
            // handed to Info.
            this.Info.UpdateCurrentLocation(locationGetter.GetByPrimaryKey(obj.Id));
        }
    }
}
