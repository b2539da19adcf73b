/*
 * Runs a device audit session as an overlay: the user picks audit types for the current location,
 * proves identity by badge scans, and a derived class carries out the audit steps. The constructor
 * loads the audit types, switches the device into audit mode and routes badge scans to
 * OnBadgeScan, and Dispose undoes both. Scans fall into two phases split by mDeviceAuditCompleted.
 * Before the audit, a primary scan, plus an approved and distinct secondary scan when a chosen
 * type needs two users, starts it through CallBeginDeviceAudit; after ConfirmAudit, the same
 * auditors scan again and PostConfirmationCleanup runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using ToolControlGUI;
using ToolControlOperations.EventLog.Events.Device;
using ToolControlSystem;
using ToolControlGUI.HardwareInterfaces;
using ToolControlGUI.Shared;
using ToolControlGUI.Employees;
using ToolControlGUI.Shared.SelectorLists;
using ToolControlSystem.Wcf;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.LocalizedText;
using ToolControlDevice.Login;
using static ToolControlDevice.Events;

using ToolControlDatabase;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;

namespace ToolControlDevice.StateManagers
{
    /// <summary>
    /// Derived classes supply BeginDeviceAudit, which receives the ordered selected audits, and
    /// PostConfirmationCleanup, which runs once the closing badge scans succeed.
    /// </summary>
    public abstract class AbstractAuditManager : AbstractOverlayVM, IDisposable
    {
        protected IMediator mMediator;
        /// <summary>
        /// Phase flag: false while scans should start the audit, true after ConfirmAudit so that
        /// scans confirm it instead. ResetAuditProcess sets it back to false.
        /// </summary>
        private bool mDeviceAuditCompleted;
        /// <summary>
        /// Gate checked first in OnBadgeScan. It is true until audit types are chosen and while the
        /// derived audit runs, and it is opened again by AuditsSelectedCommandExecute and
        /// ConfirmAudit.
        /// </summary>
        protected bool mIgnoreBadgeScans;
        /// <summary>
        /// Invoked with false on cancel or failed close. Null is tolerated there through the
        /// null-conditional call.
        /// </summary>
        protected Action<bool> mCallback;

        #region Public Properties

        private bool mDualAuditors;
        /// <summary>
        /// True when any selected audit type has DualUser set, which makes a secondary badge scan
        /// required in both phases.
        /// </summary>
        public bool DualAuditors
        {
            get => mDualAuditors;
            private set
            {
                mDualAuditors = value;
                OnPropertyChanged(nameof(DualAuditors));
            }
        }

        public IStateManager HardwareLayer { get; }

        public string Title { get; }

        public ObservableCollectionRange<SelectableScreenObject> AuditTypes { get; private set; }

        private bool mAuditSelectionDone;
        public bool AuditSelectionDone
        {
            get => mAuditSelectionDone;
            private set
            {
                mAuditSelectionDone = value;
                OnPropertyChanged(nameof(AuditSelectionDone));
            }
        }

        private EmployeeIdCardVM mPrimaryAuditorCard;
        /// <summary>
        /// Set once in the constructor to the logged-in employee; primary scans are matched against
        /// the current employee, not against this card.
        /// </summary>
        public EmployeeIdCardVM PrimaryAuditorCard
        {
            get => mPrimaryAuditorCard;
            private set
            {
                if (mPrimaryAuditorCard != value)
                {
                    mPrimaryAuditorCard = value;
                    OnPropertyChanged(nameof(PrimaryAuditorCard));
                }
            }
        }


        private string mBadgeScanTitle;
        public string BadgeScanTitle
        {
            get => mBadgeScanTitle;
            private set
            {
                mBadgeScanTitle = value;
                OnPropertyChanged(nameof(BadgeScanTitle));
            }
        }

        private bool mPrimaryScanned;
        public bool PrimaryScanned
        {
            get => mPrimaryScanned;
            private set
            {
                if (mPrimaryScanned != value)
                {
                    mPrimaryScanned = value;
                    OnPropertyChanged(nameof(PrimaryScanned));
                }
            }
        }

        private EmployeeIdCardVM mSecondaryAuditorCard;
        /// <summary>
        /// Replaced by a fresh card on every reset, so a restart forgets the previously accepted
        /// secondary auditor.
        /// </summary>
        public EmployeeIdCardVM SecondaryAuditorCard
        {
            get => mSecondaryAuditorCard;
            private set
            {
                if (mSecondaryAuditorCard != value)
                {
                    mSecondaryAuditorCard = value;
                    OnPropertyChanged(nameof(SecondaryAuditorCard));
                }
            }
        }

        private bool mSecondaryScanned;
        public bool SecondaryScanned
        {
            get => mSecondaryScanned;
            private set
            {
                if (mSecondaryScanned != value)
                {
                    mSecondaryScanned = value;
                    OnPropertyChanged(nameof(SecondaryScanned));
                }
            }
        }

        private bool mShowUserDirections;
        public bool ShowUserDirections
        {
            get => mShowUserDirections;
            protected set
            {
                if (mShowUserDirections != value)
                {
                    mShowUserDirections = value;
                    OnPropertyChanged(nameof(ShowUserDirections));
                }
            }
        }


        private bool mEnableAuditRestart;
        public bool EnableAuditRestart
        {
            get => mEnableAuditRestart;
            protected set
            {
                if (mEnableAuditRestart != value)
                {
                    mEnableAuditRestart = value;
                    OnPropertyChanged(nameof(EnableAuditRestart));
                }
            }
        }

        private string mUserDirections = string.Empty;
        public string UserDirections 
        {
            get => mUserDirections;
            protected set
            {
                mUserDirections = value;
                OnPropertyChanged(nameof(UserDirections));
            }
        }

        /// <summary>
        /// Updates the on-screen directions and publishes a sound request that carries no sound
        /// file, only the directions text.
        /// </summary>
        protected void UserDirectionsSetAndSpeak(string userDirections)
        {
            UserDirections = userDirections;

            mMediator.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.None, userDirections));
        }

        public ICommand CancelCommand { get; }

        public ICommand RestartAuditCommand { get; }

        public ICommand AuditsSelectedCommand { get; }

        #endregion

        protected abstract void BeginDeviceAudit(List<AuditScreenObject> auditsInExecutionOrder);

        #region Constructor

        /// <summary>
        /// Order matters here: AuditTypes is assigned on the UI thread before ResetAuditProcess
        /// runs, and the scan route is registered only after the reset has closed the scan gate.
        /// </summary>
        public AbstractAuditManager(IMediator mediator, Action<bool> OnAuditCompleted) : base(mediator)
        {
            mMediator = mediator;
            mCallback = OnAuditCompleted;
            Title = $"{GUIStrings.Select}: {GUIStrings.AuditTypes}";
            HardwareLayer = mediator.HardwareLayer;
            PrimaryAuditorCard = new EmployeeIdCardVM(mediator);

            List<SelectableScreenObject> auditScreenObjects;
            using (var con = DalFactory.GetDbConnection(mMediator.DbConnectionString))
            {
                con.Open();
                // Only audit types for the current location are offered, sorted by display name,
                // each wrapped as a selectable AuditScreenObject.
                auditScreenObjects = new WcfAuditTypeGetter(con).FilterByLocation(mMediator.CurrentLocation.Id).OrderBy(a => a.DisplayName).Select(x => new SelectableScreenObject(new AuditScreenObject(x))).ToList();
            }

            ThreadHelper.LaunchOnUIThreadWithExceptionsOnCallingThread(() => { AuditTypes = new ObservableCollectionRange<SelectableScreenObject>(auditScreenObjects); });
            PrimaryAuditorCard.ChangeSelectionId(mMediator.CurrentEmployee.Id);
            ResetAuditProcess();

            mMediator.EventManager.GetEvent<ChangeDeviceOperatingModeEvent>().Publish(DeviceOperatingModes.Audit);
            var ea = mMediator.EventManager;
            // Registers OnBadgeScan as the receiver of badge scans; Dispose publishes the matching
            // request with false and a null handler.
            ea.GetEvent<LogInScanRouteRequestEvent>().Publish(new LogInScanRouteRequest(true, nameof(AbstractAuditManager),
                "Device audit manager", OnBadgeScan));
            CancelCommand = new AdvancedCommand(mediator.ErrorHandlerFactory, ConditionLocations.CancelAuditCommandSM)
            {
                CanExecuteDelegate = x => true,
                ExecuteDelegate = x =>
                {
                    CancelCommandExecute();
                }
            };
            RestartAuditCommand = new AdvancedCommand(mediator.ErrorHandlerFactory, ConditionLocations.RestartAuditCommandSM)
            {
                CanExecuteDelegate = x =>
                {
                    // Restart is offered only when a derived class sets EnableAuditRestart; every
                    // reset clears it again.
                    return EnableAuditRestart;
                },
                ExecuteDelegate = x =>
                {
                    ResetAuditProcess();
                }
            };
            AuditsSelectedCommand = new AdvancedCommand(mediator.ErrorHandlerFactory, ConditionLocations.ConfirmAuditCommandSM)
            {
                CanExecuteDelegate = x => AuditTypes.Any(a => a.IsSelected),
                ExecuteDelegate = x =>
                {
                    AuditsSelectedCommandExecute();
                }
            };
        }

        #endregion

        #region Private Logic

        /// <summary>
        /// Returns the session to the audit selection step. It is called at construction and by the
        /// restart command, and it logs only when a restart was actually enabled.
        /// </summary>
        private void ResetAuditProcess()
        {
            if (EnableAuditRestart)
            {
                Common.Log.Write("User requested audit restart");
            }

            EnableAuditRestart = false;
            ShowUserDirections = false;
            PrimaryScanned = false;
            SecondaryScanned = false;
            DualAuditors = false;
            mIgnoreBadgeScans = true;
            SecondaryAuditorCard = new EmployeeIdCardVM(mMediator);
            AuditSelectionDone = false;
            mDeviceAuditCompleted = false;
        }

        private void AuditsSelectedCommandExecute()
        {
            // Example: if three types are selected and only one has DualUser, DualAuditors becomes
            // true and both phases will demand a second badge.
            DualAuditors = AuditTypes.Any(at => at.IsSelected && ((AuditScreenObject)at.WrappedScreenObject).AuditType.DualUser);

            BadgeScanTitle = $"{GUIStrings.Audit}: {GUIStrings.Start}";
            mIgnoreBadgeScans = false;
            AuditSelectionDone = true;
            mMediator.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.SoundBadgeScan1));
        }

        /// <summary>
        /// Looks up the scanned badge in the database and routes it by state: an unknown badge is
        /// rejected with the prompt tone for whichever scan is due, the first valid scan is treated
        /// as the primary, and later ones go to the secondary only for dual audits. Any other scan
        /// is dropped.
        /// </summary>
        private void OnBadgeScan(UserScanData scanData)
        {
            if (mIgnoreBadgeScans) return;

            WcfEmployee employeeInDatabase;
            using (var con = DalFactory.GetDbConnection(mMediator.DbConnectionString))
            {
                con.Open();
                employeeInDatabase = new EmployeeDb(con).GetByBadge(scanData.ScanValue);
            }

            if (employeeInDatabase == null)
            {
                Common.Log.Write("Badge not found in the database for primary auditor badge scan.");
                new TimedTextOverlayVM($"{GUIStrings.Audit}", $"{GUIStrings.Invalid}: {GUIStrings.Badge}", mMediator).Launch();
                mMediator.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.SoundRejectionTonePleasant1));
                mMediator.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(PrimaryScanned ? SoundFiles.SoundBadgeScan2 : SoundFiles.SoundBadgeScan1));
                return;
            }
            if (!PrimaryScanned)
            {
                // The raw scan value is passed on rather than the looked-up employee, because the
                // primary is checked against the logged-in employee's badge.
                ProcessPrimaryBadgeScan(scanData.ScanValue);
                return;
            }
            if (!SecondaryScanned && DualAuditors)
            {
                ProcessSecondaryBadgeScan(employeeInDatabase);
            }
        }

        /// <summary>
        /// Accepts the scan only if it matches the logged-in employee. For dual audits it then
        /// plays the second-scan prompt and waits; otherwise it starts the audit, or finishes it
        /// with PostConfirmationCleanup when the audit is already confirmed.
        /// </summary>
        private void ProcessPrimaryBadgeScan(string badge)
        {
            if (AbstractLogInPermissionChecker.BadgeMatchesEmployee(mMediator.CurrentEmployee, badge))
            {
                Common.Log.Write("Primary auditor badge scanned");
                PrimaryScanned = true;
                if (DualAuditors)
                {
                    mMediator.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.SoundBadgeScan2));
                    return;
                }
                if (!mDeviceAuditCompleted) CallBeginDeviceAudit(); else PostConfirmationCleanup();
                return;
            }
            Common.Log.Write("Badge does not match primary auditor badge.");
            new TimedTextOverlayVM($"{GUIStrings.Audit}", $"{GUIStrings.ScanBadge}: {GUIStrings.PrimaryAuditor}", mMediator).Launch();
            mMediator.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.SoundRejectionTonePleasant1));
            mMediator.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.SoundBadgeScan1));
        }

        /// <summary>
        /// Before the audit, the secondary must hold Device_DeviceAuditApproval at the device
        /// location and must differ from the primary; once accepted it is recorded, logged to the
        /// event log, and the audit starts. After the audit, only the same secondary badge
        /// completes the confirmation.
        /// </summary>
        private void ProcessSecondaryBadgeScan(WcfEmployee employee)
        {
            if (!mDeviceAuditCompleted)
            {
                using (var con = DalFactory.GetDbConnection(mMediator.DbConnectionString))
                {
                    con.Open();
                    bool permissionResult = new LocationTreeDb(con).PermissionCheck(employee.Id, mMediator.DeviceLocation.Id, Permissions.Device_DeviceAuditApproval);
                    if (!permissionResult)
                    {
                        Common.Log.Write("Employee does not have audit permission for secondary auditor badge scan.");
                        new TimedTextOverlayVM(GUIStrings.Audit, GUIStrings.PermissionError, mMediator).Launch();
                        mMediator.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.SoundRejectionTonePleasant1));
                        mMediator.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.SoundBadgeScan2));
                        return;
                    }
                    if (AbstractLogInPermissionChecker.BadgeMatchesEmployee(PrimaryAuditorCard.Employee, employee.Badge))
                    {
                        Common.Log.Write("Secondary auditor cannot be the same as the primary auditor.");
                        new TimedTextOverlayVM($"{GUIStrings.Audit}", $"{GUIStrings.Badge}: {GUIStrings.AlreadyInUse}", mMediator).Launch();
                        mMediator.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.SoundRejectionTonePleasant1));
                        mMediator.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.SoundBadgeScan2));
                        return;
                    }
                    Common.Log.Write($"Secondary auditor badge scanned ({employee.DisplayName})");
                    SecondaryAuditorCard.ChangeSelectionId(employee.Id);
                }
                SecondaryScanned = true;
                // The second user is written to the event log before the audit starts, so the
                // record exists even if the audit is later cancelled.
                mMediator.SaveEventLogToDatabase(AuditLogBuilder.SecondUser(mMediator.EventInfo, employee.Id));

                CallBeginDeviceAudit();
            }
            else
            {
                if (AbstractLogInPermissionChecker.BadgeMatchesEmployee(SecondaryAuditorCard.Employee, employee.Badge))
                {
                    Common.Log.Write("Secondary auditor badge scan confirmed");
                    SecondaryScanned = true;
                    PostConfirmationCleanup();
                    return;
                }
                Common.Log.Write("Badge does not match secondary auditor badge.");
                new TimedTextOverlayVM($"{GUIStrings.Audit}", $"{GUIStrings.ScanBadge}: {GUIStrings.SecondaryAuditor}", mMediator).Launch();
                mMediator.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.SoundRejectionTonePleasant1));
                mMediator.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.SoundBadgeScan2));
            }
        }

        /// <summary>
        /// Kicks off the state machine to start auditing. It is separated since we may not need
        /// to do all or any auditing at this point.
        /// </summary>
        protected void CallBeginDeviceAudit()
        {
            // The gate is closed and both scan flags are cleared so that the confirmation round
            // after ConfirmAudit starts again from the primary scan.
            mIgnoreBadgeScans = true;
            PrimaryScanned = false;
            SecondaryScanned = false;
            // Individual tool confirmations come first, because OrderByDescending on a bool puts
            // true first; ThenBy then places types with AssumeConfirm false before those with it
            // true.
            BeginDeviceAudit(AuditTypes.Where(x => x.IsSelected)
                .Select(y => y.WrappedScreenObject as AuditScreenObject)
                .OrderByDescending(a => a.IsIndividualToolConfirmation())
                .ThenBy(a => a.AuditType.AssumeConfirm)
                .ToList());
        }

        /// <summary>
        /// Opens the confirmation round: with mDeviceAuditCompleted set, the next primary scan,
        /// plus the secondary scan for dual audits, leads to PostConfirmationCleanup instead of a
        /// new audit.
        /// </summary>
        protected void ConfirmAudit()
        {
            mDeviceAuditCompleted = true;
            BadgeScanTitle = $"{GUIStrings.Audit}: {GUIStrings.Complete}";
            mIgnoreBadgeScans = false;
            mMediator.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.SoundBadgeScan1));
        }

        protected abstract void PostConfirmationCleanup();

        #endregion

        #region Commands

        /// <summary>
        /// Logs the audit as failed with a cancelled reason, plays the acceptance tone, reports
        /// false through the callback and then tears the session down.
        /// </summary>
        protected virtual void CancelCommandExecute()
        {
            mMediator.SaveEventLogToDatabase(AuditLogBuilder.Failed(mMediator.EventInfo, $"{GUIStrings.Audit}: {GUIStrings.Cancelled}"));
            mMediator.EventManager.GetEvent<SoundRequestEvent>()
                .Publish(new SoundInfo(SoundFiles.SoundAcceptanceTonePleasant));
            mCallback?.Invoke(false);

            Dispose();
        }

        /// <summary>
        /// On success only the success overlay is shown before Dispose; a failure reuses the cancel
        /// path, so it is logged as cancelled and the callback receives false.
        /// </summary>
        protected void Close(bool success)
        {
            if (success)
            {
                new TimedTextOverlayVM($"{GUIStrings.Audit}", $"{GUIStrings.Success}", mMediator).Launch();
                Dispose();
                return;
            }

            CancelCommandExecute();
        }

        #endregion

        #region Public Dispose and Update methods

        /// <summary>
        /// Hides the base Dispose with new. It calls OnFinished, removes the badge scan routing and
        /// returns the device to normal operating mode.
        /// </summary>
        public new virtual void Dispose()
        {
            OnFinished();
            mMediator.EventManager.GetEvent<LogInScanRouteRequestEvent>().Publish(new LogInScanRouteRequest(false, nameof(AbstractAuditManager), "Device audit manager", null));
            mMediator.EventManager.GetEvent<ChangeDeviceOperatingModeEvent>().Publish(DeviceOperatingModes.Normal);
        }

        /// <summary>
        /// Carries one flag reporting whether the confirmations have finished.
        /// </summary>
        public class AuditStateUpdate
        {
            /// <summary>
            /// True if there are not any multi purpose confirmations new
            /// </summary>
            public bool ConfirmationsComplete { get; }

            public AuditStateUpdate(bool confirmationComplete)
            {
                ConfirmationsComplete = confirmationComplete;
            }
        }

        #endregion
    }

    /// <summary>
    /// Wraps an audit type for the selection list; Id and DisplayName are copied from the type at
    /// construction.
    /// </summary>
    public class AuditScreenObject : IScreenObject, I_IdObject
    {
        public string DisplayName { get; private set; }

        public int Id { get; private set; }

        public WcfAuditType AuditType { get; private set; }

        public List<WcfEventLog> Eventlogs { get; set; }

        public AuditScreenObject(WcfAuditType audit)
        {
            Id = audit.Id;
            DisplayName = audit.Name;
            AuditType = audit;
            // Starts with an empty event log list, so callers can add entries without a null
            // check.
            Eventlogs = new List<WcfEventLog>();
        }

        /// <summary>
        /// True only for audit types tied to a tool type whose confirmation type is Single;
        /// CallBeginDeviceAudit uses this to run them first.
        /// </summary>
        public bool IsIndividualToolConfirmation() => AuditType.ToolType != AuditToolTypes.None && AuditType.ConfirmationType == AuditConfirmationTypes.Single;
    }
}
