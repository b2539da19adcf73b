/*
 * Device-side tool list view model that adds verification bookkeeping driven by device events to
 * AbstractToolDisplayListVM. Three sources of state are kept: toolbox drawers with unconfirmed
 * returns, tool ids the user verified on demand at a locker, and other users' returns awaiting
 * verification. VerifyCountGet and VerificationOnDemandCandidates read these sources, and every
 * handler that changes them calls Refresh. Login and logout events switch the shown employee, and
 * logout clears all three sources. The event subscriptions made in the constructor are removed in
 * Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ToolControlSystem;
using ToolControlSystem.Enums;

using ToolControlGUI;
using ToolControlGUI.Employees;
using ToolControlGUI.Shared;
using ToolControlGUI.Tools;
using ToolControlGUI.Tools.Filters;
using ToolControlGUI.Tools.ToolStatus;
using ToolControlGUI.Tools.Verifications;

using ToolControlDatabase.DisplayClasses;

using ToolControlDevice.Login;
using ToolControlDevice.Hardware.Locker;
using static ToolControlDevice.Hardware.Toolbox.ToolDetectionMonitor;

namespace ToolControlDevice.Hardware
{
    public class ToolListDeviceVM : AbstractToolDisplayListVM
    {
        // ====================================================================
        // CLASS MEMBER VARIABLES
        // ====================================================================
        private readonly IDeviceInfo mDeviceInfo;

        /// <summary>
        /// List of Drawers in Toolbox's that contain unverified Returns.
        /// Each time a reading occurs we add or remove the current value from this list and
        /// inform the current alert if there are any alerts to make.
        /// </summary>
        private readonly List<int> mDrawersWithPendingUnconfirmedToolsList = new List<int>();

        /// <summary>
        /// List of Tool Id's that the User verified.
        /// Each time a OnDemand Confirm Verification command occurs we add any verified Id's
        /// in this list and inform the current alert if there are any alerts to make.
        /// </summary>
        private readonly List<int> mPreVerifiedToolIds = new List<int>();
        /// <summary>
        /// Null until a ReturnVerificationNeededForOtherUsersToolsEvent arrives and reset to null
        /// on logout. It is passed unchanged to the locker candidate selection.
        /// </summary>
        private List<int> mPendingReturnsForOtherUsersRequiringVerification;



        // ====================================================================
        // CTOR
        // ====================================================================
        public ToolListDeviceVM(IDeviceInfo info)
            : base(info, info.SessionEmployee, info.DeviceLocation.Id, true)
        {
            mDeviceInfo = info;
            // The command can run only while an employee is logged in. Its handler ignores
            // anything that is not a ToolDisplay.
            EditInstanceStatusCommand = new AdvancedCommand(
                errorHandlerFactory : mInfo.ErrorHandlerFactory,
                condition : ConditionLocations.ToolListVM_EditInstanceStatusCommandExecute,
                handlerType: HandlerType.Default,
                updateDeviceOperatingMode : true)
            {
                CanExecuteDelegate =
                (object x) =>
                {
                    return (mInfo.IsEmployeeLoggedIn);
                },

                ExecuteDelegate =
                (object x) =>
                {
                    EditInstanceStatusCommandExecute(x);
                },
            };

            // The first refresh sets DeviceHasAlerts and builds the counts before any subscribed
            // event can arrive.
            Refresh();

            // Login and logout are handled on the UI thread, and the other two events use the
            // default thread option. The true argument keeps strong references to the handlers, so
            // they stay live until Dispose unsubscribes them.
            mInfo.EventManager.GetEvent<Events.LogOutCompleteEvent>()
                .Subscribe(OnUserLogOutEvent, Microsoft.Practices.Composite.Presentation.Events.ThreadOption.UIThread, true);
            mInfo.EventManager.GetEvent<Events.LogInCompleteEvent>()
                .Subscribe(OnUserLogInEvent, Microsoft.Practices.Composite.Presentation.Events.ThreadOption.UIThread, true);
            mInfo.EventManager.GetEvent<Events.ToolDetectionDataProcessingCompleteEvent>()
                .Subscribe(OnToolDetectionDataProcessingCompleteEvent, true);
            mInfo.EventManager.GetEvent<Locker.Events.ReturnVerificationNeededForOtherUsersToolsEvent>()
                .Subscribe(OnReturnVerificationNeededForOtherUsersToolsEvent, true);
        }

        public override void Dispose()
        {
            base.Dispose();

            mInfo.EventManager.GetEvent<Events.LogOutCompleteEvent>().Unsubscribe(OnUserLogOutEvent);
            mInfo.EventManager.GetEvent<Events.LogInCompleteEvent>().Unsubscribe(OnUserLogInEvent);
            mInfo.EventManager.GetEvent<Events.ToolDetectionDataProcessingCompleteEvent>().Unsubscribe(OnToolDetectionDataProcessingCompleteEvent);
            mInfo.EventManager.GetEvent<Locker.Events.ReturnVerificationNeededForOtherUsersToolsEvent>().Unsubscribe(OnReturnVerificationNeededForOtherUsersToolsEvent);
        }

        // ====================================================================
        // CLASS PROPERTIES
        // ====================================================================

        /// <summary>
        /// Admin Only : Allows the Admin to edit the ToolStatus of any Tool in the ToolList.
        /// </summary>
        public System.Windows.Input.ICommand EditInstanceStatusCommand { get; private set; }

        // ====================================================================
        // CLASS METHODS
        // ====================================================================
        /// <summary>
        /// Admin Only : Allows the Admin to edit the ToolStatus of the Tool.
        /// </summary>
        protected void EditInstanceStatusCommandExecute(object selectedItem)
        {
            var tool = selectedItem as ToolDisplay;
            if (tool == null)
                return;

            tool.LaunchQuickStatusEditor(mInfo);
        }

        protected override void EditInstanceCommandExecute(object selectedItem)
        {
            // The overlay receives ToolsView rather than the item, so the selected item is made
            // current first.
            ThreadHelper.MoveCurrentToOnUIThread(ToolsView, selectedItem);
            // Failures while building or launching the overlay go to ExceptionDisplayHandler under
            // the ToolList_EditInstance location.
            ExceptionHelper.ExceptionDisplayHandler(
                ConditionLocations.ToolList_EditInstance, mInfo,
                () => // ACTION
                {
                    ToolChangeVM toolChangeVM = new DeviceToolChangeVM(mDeviceInfo, true);
                    CommitToolOverlayVM overlayVM = new CommitToolOverlayVM(mInfo, mDeviceInfo.SessionEmployee, ToolsView,
                                                                            specialUserCommandsExpected: false, deviceStatusOnly: false, toolChangeVM: toolChangeVM);
                    overlayVM.Launch();
                });
        }

        protected override void HandleOnDemandConfirmVerificationRequest()
        {
            // Only lockers publish the request, and other location types do nothing here. The
            // published tuple carries the current candidates, the shown employee id and
            // HandleOnDemandConfirmVerificationResults as the callback for the results.
            if (mDeviceInfo.DeviceLocation.LocationType == LocationTypes.Locker)
            {
                // in this case, we also need to tell deep layers information about the extra tools and other-user info
                // after the requested verifications take place.
                mInfo.EventManager.GetEvent<OnDemandConfirmVerificationRequestEvent>()
                    .Publish(new Tuple<List<ToolDisplay>, int?, Action<List<VerificationRequest>>>(base.VerificationOnDemandCandidates().ToList(), GetShownEmployeeId(), HandleOnDemandConfirmVerificationResults));
            }
        }

        private void HandleOnDemandConfirmVerificationResults(List<VerificationRequest> requestResults)
        {
            // Only results that are verified and of type Issue are kept, and ids already in the
            // list are skipped. For example, with 3 stored and results (3 verified Issue, 8
            // verified Issue, 9 verified Return, 10 unverified Issue), only 8 is added. Refresh
            // then recounts with the new ids.
            mPreVerifiedToolIds.AddRange(
                requestResults.Where(
                    r => ((r.Verified == true)
                        && (r.RequestType == VerificationType.Issue)
                        && !mPreVerifiedToolIds.Contains(r.ToolId)))
                .Select(r => r.ToolId));

            Refresh();
        }

        protected override void LaunchToolSearchVM(FilterInventoryPreActivateModes mode)
        {
            // A filter employee is passed only when the current user is shown and a pre-activate
            // mode is chosen. ShowCurrentUser true with mode None gives null.
            int? employeeId = ((ShowCurrentUser == true) && (mode != FilterInventoryPreActivateModes.None)) ? Employee.Id : (int?)null;
            new ToolSearchAtDeviceVM(Tools, mDeviceInfo, mode, employeeId, Employee).Launch();
        }


        // ====================================================================
        // EVENTS

        private void OnUserLogOutEvent(object item)
        {
            // The employee reverts to the session employee, and all verification sources and the
            // drawer count are emptied so the next user starts from zero.
            Employee = mDeviceInfo.SessionEmployee;
            mDrawersWithPendingUnconfirmedToolsList.Clear();
            mAlternativeNeedsConfirmCount = mDrawersWithPendingUnconfirmedToolsList.Count;
            mPreVerifiedToolIds.Clear();
            mPendingReturnsForOtherUsersRequiringVerification = null;

            ShowCurrentUser = false;
            Refresh(mDisplayCacheInvalid);
        }

        private void OnUserLogInEvent(object item)
        {
            Employee = mDeviceInfo.SessionEmployee;
            ShowCurrentUser = true;
            Refresh();
        }

        private void OnToolDetectionDataProcessingCompleteEvent(ToolBoxDrawerProcessingCompleteEventData data)
        {
            // Null data and non-toolbox readings are ignored.
            if (data != null && data.IsToolbox)
            {
                // Each drawer is listed at most once. Remove does nothing for a drawer that was
                // never added.
                if (data.AllReturnsConfirmedForDrawer)
                    mDrawersWithPendingUnconfirmedToolsList.Remove(data.Drawer);
                else if (!mDrawersWithPendingUnconfirmedToolsList.Contains(data.Drawer))
                    mDrawersWithPendingUnconfirmedToolsList.Add(data.Drawer);

                // Refresh runs only when the number of pending drawers changes. With drawers [2,
                // 4], a confirmed reading for 4 takes the count from 2 to 1 and refreshes. A
                // second unconfirmed reading for 2 changes nothing and skips the refresh.
                if (mAlternativeNeedsConfirmCount != mDrawersWithPendingUnconfirmedToolsList.Count)
                {
                    mAlternativeNeedsConfirmCount = mDrawersWithPendingUnconfirmedToolsList.Count;
                    Refresh();
                }
            }
        }

        private void OnReturnVerificationNeededForOtherUsersToolsEvent(List<int> toolIds)
        {
            // The new list replaces the previous one rather than merging with it.
            mPendingReturnsForOtherUsersRequiringVerification = toolIds;
            Refresh();
        }

        protected override void LaunchConfirmVerifyWizard()
        {
            // Toolbox devices never open the confirm-verify wizard from this list.
            if (mDeviceInfo.DeviceLocation.LocationType == LocationTypes.Toolbox)
                return;

            base.LaunchConfirmVerifyWizard();
        }

        protected override void Refresh(bool rebuildList = false)
        {
            // DeviceHasAlerts is false when the device has no ToolId.
            AllUsersStats.DeviceHasAlerts = mDeviceInfo.Device.ToolId.HasValue && DeviceStatusHelper.IsDeviceStatusAlerted(mInfo, mDeviceInfo.Device.ToolId.Value);

            base.Refresh(rebuildList);
        }

        protected override int VerifyCountGet(int? employeeId)
        {
            // The result is the drawer count plus the number of distinct tool ids found in either
            // of two sets: tools whose NeedsConfirmVerify status is active for the employee, and
            // on-demand candidates. A null employeeId makes the ?? true branch match every
            // employee. For example, a drawer count of 1, NeedsConfirmVerify tools {A, B} and
            // candidates {B, C} give 1 + 3 = 4.
            return mAlternativeNeedsConfirmCount 
                + Tools
                    .Where(t => ((t.GetToolStatusDisplay(ToolStatuses.NeedsConfirmVerify)?.IsActive == true)
                                    && (employeeId?.Equals(t.GetToolStatusDisplay(ToolStatuses.NeedsConfirmVerify)?.ToolStatus.EmployeeID) ?? true)))
                    .Concat(VerificationOnDemandCandidates(employeeId))
                    .Select(t => t.Id).Distinct().Count();
        }

        protected override IEnumerable<ToolDisplay> VerificationOnDemandCandidates(int? employeeId = null)
        {
            // Logged-in means the shown Employee is not the EmployeeLocked placeholder.
            return GetVerificationOnDemandCandidates(mDeviceInfo.DeviceLocation.LocationType,
                                                     Tools,
                                                     employeeId,
                                                     isEmployeeLoggedIn: (Employee.Id != EmployeeDefaults.EmployeeLocked.Id),
                                                     mPreVerifiedToolIds,
                                                     mPendingReturnsForOtherUsersRequiringVerification);
        }

        public static IEnumerable<ToolDisplay> GetVerificationOnDemandCandidates(
            LocationTypes locationType,
            ObservableCollectionRange<ToolDisplay> allTools,
            int? targetEmployeeId,
            bool isEmployeeLoggedIn,
            List<int> preVerifiedToolIdList,
            List<int> pendingReturnsForOtherUsersRequiringVerificationIdList)
        {
            // The pre-verified and other-users id lists are used only in the Locker case. Toolbox
            // filtering is done inline, ToolTower yields nothing, the listed types throw
            // NotSupportedException and any other type throws NotImplementedException.
            switch (locationType)
            {
                case LocationTypes.Toolbox:
                    // Preverify-return candidates count only when someone is logged in and the
                    // tool has PocketInfo. Previously declined issue or return candidates count
                    // regardless of login.
                    return allTools.Where(t =>
                        ((
                            // Consider preverify and issue candidates if the user is logged in and the Tool is in the Pocket
                            (isEmployeeLoggedIn
                                && t.IsVerificationPreverifyReturnCandidate(targetEmployeeId)
                                && t.PocketInfo != null)
                            || t.IsVerificationPreviouslyDeclinedIssueCandidate(targetEmployeeId)
                            || t.IsVerificationPreviouslyDeclinedReturnCandidate(targetEmployeeId))));
                case LocationTypes.Locker:
                    return allTools.OnDemandVerificationCandidates_Locker(targetEmployeeId, isEmployeeLoggedIn, preVerifiedToolIdList, pendingReturnsForOtherUsersRequiringVerificationIdList);
                case LocationTypes.ToolTower:
                    return new List<ToolDisplay>();
                case LocationTypes.Tool:
                case LocationTypes.Carousel:
                case LocationTypes.ToolCrib:
                case LocationTypes.Employee:
                case LocationTypes.Kit:
                    throw new NotSupportedException(locationType.ToString());
                default:
                    throw new NotImplementedException(locationType.ToString());
            }
        }

        protected override void LaunchDeviceStatus()
        {
            // This overlay is built from CurrentEmployee, while the edit overlay uses
            // SessionEmployee. It targets the device's own ToolId in status-only mode.
            CommitToolOverlayVM overlayVM = new CommitToolOverlayVM(
                                mInfo, mDeviceInfo.CurrentEmployee, mDeviceInfo.Device.ToolId,
                                specialUserCommandsExpected: false, deviceStatusOnly: true);
            overlayVM.Launch();
        }
    }
}
