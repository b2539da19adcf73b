using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Windows.Input;
using Microsoft.Practices.Composite.Presentation.Events;
using ToolControlDatabase.DisplayClasses;
using ToolControlDatabase.Getters;
using ToolControlGUI.Shared;
using ToolControlGUI.Tools.Filters;
using ToolControlGUI.Tools.Verifications;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlGUI.Tools
{
    /// <summary>
    /// The tool list of a location as a device shows it: the tools read from the display's
    /// database (read again as tools change), shown for all users or for the employee of the
    /// session, with their counts, and the commands to edit a tool, search, confirm verifications
    /// and see the device's status.
    /// </summary>
    public abstract class AbstractToolDisplayListVM : AbstractToolListVM<ToolDisplay>
    {
        /// <summary>Whether the look-ups of the tool lines must be read again before the next rebuild.</summary>
        protected bool mDisplayCacheInvalid = true;

        /// <summary>Verifications waiting beyond those of the tools (e.g. drawers with unconfirmed returns).</summary>
        protected int mAlternativeNeedsConfirmCount;

        private readonly bool mSupportsVerifications;
        private readonly Action<List<int>> mToolUpdateHandler;
        private ToolDisplayCache mToolDisplayCache;
        private WcfEmployee mEmployee;
        private bool mShowCurrentUser;

        //---------------------------------------------------------------------------------------------
        /// <param name="info">The display the list is shown on.</param>
        /// <param name="employee">The employee of the session (the locked employee when nobody is logged in).</param>
        /// <param name="locationId">The location whose tools are listed.</param>
        /// <param name="supportsVerifications">Whether the list offers to confirm the verifications its tools wait for.</param>
        protected AbstractToolDisplayListVM(IDisplayManagerInfo info, WcfEmployee employee, int locationId, bool supportsVerifications = false)
            : base(info, locationId)
        {
            mEmployee = employee;
            mSupportsVerifications = supportsVerifications;
            AllUsersStats = new ToolListStatistics();
            CurrentUserStats = new ToolListStatistics();

            ToggleCurrentUserAllUsersCommand = NewCommand(ConditionLocations.ToolListEditInstance, x => true, x => ShowCurrentUser = !ShowCurrentUser);
            EditInstanceCommand = NewCommand(ConditionLocations.ToolList_EditInstance, x => x is ToolDisplay, EditInstanceCommandExecute);
            SearchCommand = NewCommand(ConditionLocations.ToolListEditInstance, x => true,
                x => LaunchToolSearchVM(x is FilterInventoryPreActivateModes mode ? mode : FilterInventoryPreActivateModes.None));
            ConfirmVerifyCommand = NewCommand(ConditionLocations.ToolListEditInstance, x => mSupportsVerifications && mInfo.IsEmployeeLoggedIn,
                x => HandleOnDemandConfirmVerificationRequest());
            DeviceStatusCommand = NewCommand(ConditionLocations.ToolListEditInstance, x => true, x => LaunchDeviceStatus());

            mToolUpdateHandler = toolIds => OnToolUpdateEvent(toolIds);
            mInfo.EventManager.GetEvent<ToolUpdateEvent>().Subscribe(mToolUpdateHandler, ThreadOption.BackgroundThread, true);
        }

        /// <summary>The employee of the session whose tools the list can be narrowed to.</summary>
        public WcfEmployee Employee
        {
            get => mEmployee;
            set
            {
                mEmployee = value;
                OnPropertyChanged(nameof(Employee));
            }
        }

        /// <summary>Whether the list shows only the tools issued to <see cref="Employee"/>.</summary>
        public bool ShowCurrentUser
        {
            get => mShowCurrentUser;
            set
            {
                mShowCurrentUser = value;
                OnPropertyChanged(nameof(ShowCurrentUser));
                ThreadHelper.RefreshOnUIThread(ToolsView);
            }
        }

        /// <summary>The counts of all tools of the list.</summary>
        public ToolListStatistics AllUsersStats { get; }

        /// <summary>The counts of the tools issued to <see cref="Employee"/>.</summary>
        public ToolListStatistics CurrentUserStats { get; }

        /// <summary>The look-ups of the tool lines, as last read.</summary>
        public ToolDisplayCache ToolDisplayCache => mToolDisplayCache;

        public override string PrimaryHeader => mToolDisplayCache?.PrimaryHeaderGetter() ?? base.PrimaryHeader;

        /// <summary>Switches between the employee's tools and all tools.</summary>
        public ICommand ToggleCurrentUserAllUsersCommand { get; }

        /// <summary>Edits the tool given as the parameter.</summary>
        public ICommand EditInstanceCommand { get; }

        /// <summary>Searches the tools, starting with the filter given as the parameter (a <see cref="FilterInventoryPreActivateModes"/>).</summary>
        public ICommand SearchCommand { get; }

        /// <summary>Confirms the verifications the tools wait for.</summary>
        public ICommand ConfirmVerifyCommand { get; }

        /// <summary>Shows the status of the device.</summary>
        public ICommand DeviceStatusCommand { get; }

        //---------------------------------------------------------------------------------------------
        public override void Dispose()
        {
            mInfo.EventManager.GetEvent<ToolUpdateEvent>().Unsubscribe(mToolUpdateHandler);
            base.Dispose();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Rebuilds the list when asked, then counts the tools again.</summary>
        protected override void Refresh(bool rebuildList = false)
        {
            base.Refresh(rebuildList);
            List<ToolDisplay> tools = Tools.ToList();
            AllUsersStats.Update(tools, null, VerifyCountGet(null));
            bool hasEmployee = mEmployee != null && mEmployee.Id != Employees.EmployeeDefaults.EmployeeLocked.Id;
            CurrentUserStats.Update(tools, hasEmployee ? mEmployee.Id : -1, hasEmployee ? VerifyCountGet(mEmployee.Id) : 0);
            CurrentUserStats.DeviceHasAlerts = AllUsersStats.DeviceHasAlerts;
            ThreadHelper.RefreshCommandCanExecute();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Reads the tools of the location from the display's database (and the look-ups, when they are no longer valid).</summary>
        protected override void BuildToolsList(int filteredLocationId)
        {
            List<ToolDisplay> tools = DisplayDbReader.Read(mInfo, connection =>
            {
                if (mDisplayCacheInvalid || mToolDisplayCache == null)
                {
                    mToolDisplayCache = new ToolDisplayCache(connection, mInfo.UserDefinedFieldCache);
                    mDisplayCacheInvalid = false;
                }
                return new ToolDisplayGetter(connection, mToolDisplayCache, mInfo.UserDefinedFieldCache).FilterByLocationId(filteredLocationId);
            }) ?? new List<ToolDisplay>();
            foreach (ToolDisplay tool in tools)
            {
                AddToolCallbacksWithRefresh(tool, true);
            }
            Tools.ClearAndAddRange(tools);
        }

        //---------------------------------------------------------------------------------------------
        protected override bool ToolsViewFilter(ToolDisplay tool)
        {
            return !mShowCurrentUser || tool.IsIssuedForEmployee(mEmployee?.Id);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The employee whose tools are shown; null when all tools are.</summary>
        protected int? GetShownEmployeeId()
        {
            return mShowCurrentUser ? mEmployee?.Id : null;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Hooks the tool to the program (see <see cref="ToolCallbacks"/>).</summary>
        protected void AddToolCallbacks(ToolDisplay tool)
        {
            ToolCallbacks.AddCallbacks(mInfo, tool);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Hooks the tool to the program and counts the list again whenever the tool changes
        /// (showing the change at once unless <paramref name="deferListRefresh"/>).
        /// </summary>
        protected virtual void AddToolCallbacksWithRefresh(ToolDisplay tool, bool deferListRefresh)
        {
            AddToolCallbacks(tool);
            tool.ChangedCallbacks[nameof(AbstractToolDisplayListVM)] = t =>
            {
                if (deferListRefresh)
                {
                    ThreadHelper.BackgroundTaskWithExceptionLoggingAsync(() => Refresh(false));
                }
                else
                {
                    Refresh(false);
                }
            };
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Whether tools changed in the list but not yet saved are kept when the database reports them changed.</summary>
        protected virtual bool KeepsPendingChanges => false;

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Reads the changed tools again: a tool read is put in place of the one listed (or added,
        /// when it now belongs to the location), a tool no longer there leaves the list. Tools
        /// with changes not yet saved stay as they are when the list keeps such changes, unless
        /// <paramref name="forceReload"/>.
        /// </summary>
        protected void OnToolUpdateEvent(List<int> toolIds, bool forceReload = false)
        {
            if (toolIds == null || toolIds.Count == 0)
            {
                return;
            }
            Dictionary<int, ToolDisplay> read = DisplayDbReader.Read(mInfo, connection =>
            {
                var getter = new ToolDisplayGetter(connection, mToolDisplayCache ?? new ToolDisplayCache(connection, mInfo.UserDefinedFieldCache), mInfo.UserDefinedFieldCache);
                return toolIds.Distinct().ToDictionary(id => id, id => getter.GetByToolIdAndLocationId(id, LocationId, true));
            }) ?? new Dictionary<int, ToolDisplay>();

            WithToolsLocked(() =>
            {
                foreach (KeyValuePair<int, ToolDisplay> pair in read)
                {
                    ToolDisplay listed = Tools.FirstOrDefault(t => t.Id == pair.Key);
                    if (listed != null && listed.IsChanged && KeepsPendingChanges && !forceReload)
                    {
                        continue;
                    }
                    if (listed != null)
                    {
                        listed.ChangedCallbacks.Clear();
                        Tools.Remove(listed);
                    }
                    if (pair.Value != null)
                    {
                        AddToolCallbacksWithRefresh(pair.Value, true);
                        Tools.Add(pair.Value);
                    }
                }
            });
            Refresh(false);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Edits the tool: opens the tool overlay on it (the list's view moves to it).</summary>
        protected virtual void EditInstanceCommandExecute(object selectedItem)
        {
            ThreadHelper.MoveCurrentToOnUIThread(ToolsView, selectedItem);
            new CommitToolOverlayVM(mInfo, mEmployee, ToolsView).Launch();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The user asked to confirm the waiting verifications; by default the verification wizard runs.</summary>
        protected virtual void HandleOnDemandConfirmVerificationRequest()
        {
            LaunchConfirmVerifyWizard();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Asks the user, tool by tool, for the verifications the shown tools wait for; each answer
        /// is saved with the tool.
        /// </summary>
        protected virtual void LaunchConfirmVerifyWizard()
        {
            int? employeeId = GetShownEmployeeId();
            List<VerificationRequest> requests = VerificationOnDemandCandidates(employeeId).ToList()
                .GetVerificationRequests(new List<VerificationType>
                {
                    VerificationType.IssueVerification, VerificationType.ReturnVerification,
                    VerificationType.PreverifyToolReturnVerificationNeeded, VerificationType.PreverifyToolReturnVerificationNotNeeded
                }, employeeId);
            if (requests.Count == 0)
            {
                new MessageOverlayVM(GUIStrings.NoneAvailable, mInfo, null, 5).Launch();
                return;
            }
            new ToolVerificationManager(mInfo, requests, overlay => overlay.Launch(),
                tool => new CommitToolOverlayVM(mInfo, mInfo.CurrentEmployee, tool.Id).Launch(),
                (request, verified) =>
                {
                    if (verified == true)
                    {
                        request.Tool.VerificationCompleted(request.VerificationId);
                        ToolChangeUpdaterFactory.ExecuteUpdater(mInfo, request.Tool.WcfUpdate(DateTime.UtcNow, mInfo.CurrentEmployee),
                            request.Tool.ToolInfo.DeviceLocationID, LocationId);
                    }
                },
                results => Refresh(false));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The tools whose verification can be confirmed now: those still waiting for a declined
        /// issue or return verification (of the employee; of anyone for null).
        /// </summary>
        protected virtual IEnumerable<ToolDisplay> VerificationOnDemandCandidates(int? employeeId = null)
        {
            return Tools.Where(t => t.IsVerificationPreviouslyDeclinedIssueCandidate(employeeId) || t.IsVerificationPreviouslyDeclinedReturnCandidate(employeeId));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>How many verifications wait (of the employee; of anyone for null).</summary>
        protected virtual int VerifyCountGet(int? employeeId)
        {
            return mAlternativeNeedsConfirmCount + VerificationOnDemandCandidates(employeeId).Count();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Opens the tool search over the list's tools, starting with the filter.</summary>
        protected virtual void LaunchToolSearchVM(FilterInventoryPreActivateModes mode)
        {
            int? employeeId = mShowCurrentUser && mode != FilterInventoryPreActivateModes.None ? mEmployee?.Id : null;
            new ToolSearchVM(Tools, mInfo, mode, employeeId, mEmployee).Launch();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Shows the status of the device; a list that has none says so.</summary>
        protected virtual void LaunchDeviceStatus()
        {
            new MessageOverlayVM(GUIStrings.NotAvailable, mInfo, null, 5).Launch();
        }

        //---------------------------------------------------------------------------------------------
        private AdvancedCommand NewCommand(ConditionLocations location, Func<object, bool> canExecute, Action<object> execute)
        {
            return new AdvancedCommand(mInfo.ErrorHandlerFactory, location, HandlerType.Default)
            {
                CanExecuteDelegate = canExecute,
                ExecuteDelegate = execute
            };
        }
    }
}
