using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ToolControlOperations.EventLog.Events.Device;
using ToolControlSystem;
using ToolControlSystem.DisplayClasses;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.DisplayClasses
{
    /// <summary>
    /// A tool as the device screens show and change it: the tool with its part number, pocket,
    /// issues, statuses and maintenances. Issues, returns, status changes and a new pocket made on
    /// it are kept until <see cref="WcfUpdate"/> turns them into a tool change for the database.
    /// </summary>
    public class ToolDisplay : AbstractToolDisplay, IToolDisplay<ToolStatusDisplay>
    {
        /// <summary>Statuses that are shown but do not count as an alert.</summary>
        private static readonly ToolStatuses[] NonAlertingStatuses = { ToolStatuses.InService, ToolStatuses.Issued };

        private readonly ToolDisplayCache mCache;
        private readonly List<WcfIssuedTool> mStoredIssues;
        private readonly ObservableCollection<ToolStatusDisplay> mStatuses = new ObservableCollection<ToolStatusDisplay>();
        private readonly List<WcfToolStatusUpdate> mStatusChanges = new List<WcfToolStatusUpdate>();
        private readonly List<(WcfEmployee Employee, int? LocationId, DateTime Time)> mPendingIssues = new List<(WcfEmployee, int?, DateTime)>();
        private readonly List<WcfEventLog> mExtraEventLogs = new List<WcfEventLog>();
        private readonly HashSet<int> mCompletedVerifications = new HashSet<int>();
        private decimal mPendingReturnQuantity;
        private int? mNewPocketId;
        private bool mBeingIssued;
        private bool mBeingReturned;

        /// <summary>The tool's kit, when it is in one and the kit was read with it.</summary>
        public WcfTool KitParent { get; internal set; }

        /// <summary>The tool's home location, once read.</summary>
        public WcfLocation HomeLocation => mCache.GetLocation(ToolInfo.HomeLocationID);

        /// <summary>The maintenances of the tool.</summary>
        public IReadOnlyList<ToolMaintenanceDisplay> ToolMaintenances { get; }

        /// <summary>The statuses the tool shows (cleared ones leave).</summary>
        public ReadOnlyObservableCollection<ToolStatusDisplay> ToolStatusesCollection { get; }

        /// <summary>Called, by key, whenever the tool is changed.</summary>
        public Dictionary<string, Action<ToolDisplay>> ChangedCallbacks { get; } = new Dictionary<string, Action<ToolDisplay>>();

        public string UserDefinedFieldTitle01 => mCache.UserDefinedFieldTitle01;
        public string UserDefinedFieldTitle02 => mCache.UserDefinedFieldTitle02;

        public bool IsInKit => ToolInfo.ParentToolID != null;

        /// <summary>Whether the tool is issued, with this session's issues and returns.</summary>
        public bool IsIssued => GetCurrentIssues().Count > 0;

        /// <summary>The issue of the current holder (the latest issue of this session, else the oldest stored one), or null.</summary>
        public IssuedToolDisplay IssuedTool
        {
            get
            {
                List<IssuedToolDisplay> issues = GetCurrentIssues();
                return mPendingIssues.Count > 0 ? issues.LastOrDefault() : issues.FirstOrDefault();
            }
        }

        /// <summary>Whether anything was changed on the tool since it was read.</summary>
        public bool IsChanged => mPendingIssues.Count > 0 || mPendingReturnQuantity > 0 || mStatusChanges.Count > 0 || mExtraEventLogs.Count > 0
                                 || (mNewPocketId.HasValue && mNewPocketId != (ToolInfo.PocketID ?? -1));

        /// <summary>Whether the tool shows a status that is an alert (anything but in-service and issued).</summary>
        public bool IsStatusAlerted => mStatuses.Any(s => s.IsActive && !NonAlertingStatuses.Contains((ToolStatuses)s.ToolStatus.StatusID));

        /// <summary>Whether the tool belongs to another location than the device holding it.</summary>
        public bool IsManagedOutOfBox => ToolInfo.HomeLocationID != ToolInfo.DeviceLocationID;

        /// <summary>"Part number/description".</summary>
        public string ToolDescriptionString => $"{MasterTool?.PartNumber}/{MasterTool?.Description}";

        /// <summary>"Issued: holder", or empty when the tool is not issued.</summary>
        public string IssuedToolDescriptionString
        {
            get
            {
                IssuedToolDisplay issue = IssuedTool;
                if (issue == null)
                {
                    return string.Empty;
                }
                return $"{GUIStrings.Issued}: {issue.Employee?.DisplayName ?? issue.IssuedTool.EmployeeId.ToString()}";
            }
        }

        /// <summary>
        /// The tool's first column: its customer ID and serial number, one a line; its tool ID when
        /// it has neither.
        /// </summary>
        public virtual string PrimaryGridData
        {
            get
            {
                var lines = new List<string>();
                if (!string.IsNullOrWhiteSpace(ToolInfo.CustomerID))
                {
                    lines.Add($"{GUIStrings.CustomerIdAbbreviation}: {ToolInfo.CustomerID}");
                }
                if (!string.IsNullOrWhiteSpace(ToolInfo.SerialNumber))
                {
                    lines.Add($"{GUIStrings.SerialNumberAbbreviation}: {ToolInfo.SerialNumber}");
                }
                return lines.Count > 0 ? string.Join(Environment.NewLine, lines) : $"{GUIStrings.ToolID}: {Id}";
            }
        }

        /// <summary>The names of the statuses the tool shows, comma separated; empty when none.</summary>
        public string StatusDescriptionString => string.Join(", ", mStatuses.Where(s => s.IsActive).Select(s => s.StatusType?.Name));

        /// <summary>The pocket the tool moves to (-1: out of its pocket); null while it stays.</summary>
        public int? NewPocketId
        {
            get => mNewPocketId;
            set
            {
                if (mNewPocketId != value)
                {
                    mNewPocketId = value;
                    NotifyChanged();
                }
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>A tool line from the tool's data, with the look-ups of the cache.</summary>
        public ToolDisplay(WcfToolDisplay toolDisplay, ToolDisplayCache cache)
            : base(toolDisplay.Tool, toolDisplay.MasterTool, toolDisplay.Pocket)
        {
            mCache = cache;
            mStoredIssues = (toolDisplay.IssuedTools ?? new WcfIssuedTool[0]).OrderBy(i => i.DateIssued).ThenBy(i => i.Id).ToList();
            foreach (WcfToolStatus status in toolDisplay.ToolStatuses ?? new WcfToolStatus[0])
            {
                mStatuses.Add(new ToolStatusDisplay(status, cache.GetStatusType(status.StatusID), cache.GetEmployee(status.EmployeeID), OnStatusCleared));
            }
            ToolStatusesCollection = new ReadOnlyObservableCollection<ToolStatusDisplay>(mStatuses);
            ToolMaintenances = (toolDisplay.ToolMaintenances ?? new WcfToolMaintenance[0])
                               .Select(m => new ToolMaintenanceDisplay(m, cache.GetMasterMaintenance(m.MasterMaintenanceId)))
                               .ToList();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Whether the employee holds the tool (with this session's changes); false for no employee.</summary>
        public bool IsIssuedForEmployee(int? employeeId)
        {
            return employeeId.HasValue && GetCurrentIssues().Any(i => i.IssuedTool.EmployeeId == employeeId.Value);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The active status of that type, or null.</summary>
        public ToolStatusDisplay GetToolStatusDisplay(ToolStatuses statusType)
        {
            return mStatuses.FirstOrDefault(s => s.IsActive && s.ToolStatus.StatusID == (int)statusType);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Gives the tool the status unless it shows it already.</summary>
        /// <param name="statusType">The status.</param>
        /// <param name="setBy">Who sets it, or null.</param>
        /// <param name="info">A number kept with the status (e.g. the holder of a tool awaiting confirmation).</param>
        /// <param name="logReason">Why, for the history record.</param>
        public void ActivateStatus(ToolStatuses statusType, WcfEmployee setBy, int? info, StatusLogReasons logReason)
        {
            if (GetToolStatusDisplay(statusType) != null)
            {
                return;
            }
            var status = new WcfToolStatus { ToolID = Id, StatusID = (int)statusType, EmployeeID = setBy?.Id, DateApplied = DateTime.UtcNow, Info = info };
            mStatuses.Add(new ToolStatusDisplay(status, mCache.GetStatusType(status.StatusID), setBy, OnStatusCleared));
            mStatusChanges.Add(new WcfToolStatusUpdate(status, setBy?.Id, logReason, false));
            NotifyChanged();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Exchanges the status between this tool and the other: when exactly one of the two shows
        /// it, it moves to the other one (with its setter and number).
        /// </summary>
        public void SwapStatus(ToolDisplay other, ToolStatuses statusType)
        {
            ToolStatusDisplay mine = GetToolStatusDisplay(statusType);
            ToolStatusDisplay theirs = other.GetToolStatusDisplay(statusType);
            if ((mine == null) == (theirs == null))
            {
                return;
            }
            ToolStatusDisplay moving = mine ?? theirs;
            ToolDisplay target = mine != null ? other : this;
            moving.Clear();
            target.ActivateStatus(statusType, moving.Employee, moving.ToolStatus.Info, StatusLogReasons.None);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Issues one of the tool to the employee at the event's device location; a verified issue ends a pending verification.</summary>
        public void IssueOne(WcfEmployee employee, EventLogInfo eventInfo, bool? verified = null)
        {
            mPendingIssues.Add((employee, eventInfo?.DeviceLocationId, DateTime.UtcNow));
            if (verified == true)
            {
                GetToolStatusDisplay(ToolStatuses.NeedsVerified)?.Clear();
            }
            NotifyChanged();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Takes one of the tool back: an issue of this session is undone, else the oldest stored
        /// issue is returned. A verified return ends a pending verification.
        /// </summary>
        public void Return(bool? verified = null)
        {
            if (mPendingIssues.Count > 0)
            {
                mPendingIssues.RemoveAt(mPendingIssues.Count - 1);
            }
            else if (GetCurrentIssues().Count > 0)
            {
                mPendingReturnQuantity += 1;
            }
            if (verified == true)
            {
                GetToolStatusDisplay(ToolStatuses.NeedsVerified)?.Clear();
            }
            NotifyChanged();
        }

        //---------------------------------------------------------------------------------------------
        public bool CanCancelIssue()
        {
            return mPendingIssues.Count > 0;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Undoes that many issues of this session, latest first (0 or less: all of them).</summary>
        public void IssueCancel(int quantity)
        {
            int count = quantity <= 0 ? mPendingIssues.Count : Math.Min(quantity, mPendingIssues.Count);
            mPendingIssues.RemoveRange(mPendingIssues.Count - count, count);
            NotifyChanged();
        }

        //---------------------------------------------------------------------------------------------
        public bool CanCancelReturn()
        {
            return mPendingReturnQuantity > 0;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Undoes that many returns of this session (0 or less: all of them).</summary>
        public void ReturnCancel(int quantity)
        {
            mPendingReturnQuantity = quantity <= 0 ? 0 : Math.Max(0, mPendingReturnQuantity - quantity);
            NotifyChanged();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Whether nothing tells this tool apart from others of its part number (no serial, customer ID, field values or colour tag).</summary>
        public bool IsNotUniqueLegacy()
        {
            return string.IsNullOrWhiteSpace(ToolInfo.SerialNumber) && string.IsNullOrWhiteSpace(ToolInfo.CustomerID)
                   && string.IsNullOrWhiteSpace(ToolInfo.User01) && string.IsNullOrWhiteSpace(ToolInfo.User02) && !ToolInfo.ColorTag.HasValue;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Whether the tool can be told apart from others of its part number.</summary>
        public bool IsUniqueNew()
        {
            return !IsNotUniqueLegacy();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Whether the user has to say which of these tools goes where: there are several, and one of them can be told apart.</summary>
        public static bool SetNeedsUniqueResolution(List<ToolDisplay> tools)
        {
            return tools.Count > 1 && tools.Any(t => t.IsUniqueNew());
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>An issued tool (of the employee; of anyone for null) whose return needs a verification not yet done.</summary>
        public bool IsVerificationPreverifyReturnCandidate(int? employeeId)
        {
            int? verification = MasterTool?.ReturnVerify;
            return verification.HasValue && !mCompletedVerifications.Contains(verification.Value)
                   && (employeeId.HasValue ? IsIssuedForEmployee(employeeId) : IsIssued);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>An issued tool still waiting for the issue verification that was declined (for the employee; anyone's for null).</summary>
        public bool IsVerificationPreviouslyDeclinedIssueCandidate(int? employeeId)
        {
            return MasterTool?.IssueVerify != null && IsIssued && HasPendingVerification(employeeId);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>A returned tool still waiting for the return verification that was declined (for the employee; anyone's for null).</summary>
        public bool IsVerificationPreviouslyDeclinedReturnCandidate(int? employeeId)
        {
            return MasterTool?.ReturnVerify != null && !IsIssued && HasPendingVerification(employeeId);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The tool is being issued: with an issue verification, it waits for it (NeedsVerified) until it is done.</summary>
        public void VerificationUpdate_ToolIssued()
        {
            mBeingIssued = true;
            if (MasterTool?.IssueVerify != null && !mCompletedVerifications.Contains(MasterTool.IssueVerify.Value))
            {
                ActivateStatus(ToolStatuses.NeedsVerified, IssuedTool?.Employee, MasterTool.IssueVerify, StatusLogReasons.None);
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The tool is being returned: with a return verification, it waits for it (NeedsVerified) until it is done.</summary>
        public void VerificationUpdate_ToolReturned()
        {
            mBeingReturned = true;
            if (MasterTool?.ReturnVerify != null && !mCompletedVerifications.Contains(MasterTool.ReturnVerify.Value))
            {
                ActivateStatus(ToolStatuses.NeedsVerified, IssuedTool?.Employee, MasterTool.ReturnVerify, StatusLogReasons.None);
            }
        }

        //---------------------------------------------------------------------------------------------
        public bool IsVerificationBeingIssuedCandidate()
        {
            return mBeingIssued && MasterTool?.IssueVerify != null && !mCompletedVerifications.Contains(MasterTool.IssueVerify.Value);
        }

        //---------------------------------------------------------------------------------------------
        public bool IsVerificationBeingReturnedCandidate()
        {
            return mBeingReturned && MasterTool?.ReturnVerify != null && !mCompletedVerifications.Contains(MasterTool.ReturnVerify.Value);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The verification was done: the tool stops waiting for it.</summary>
        public void VerificationCompleted(int? verificationId)
        {
            if (verificationId.HasValue)
            {
                mCompletedVerifications.Add(verificationId.Value);
            }
            GetToolStatusDisplay(ToolStatuses.NeedsVerified)?.Clear();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The user answered a verification of the tool shown on the screen: a yes ends the
        /// verification; a no leaves (or puts) the tool waiting for it, set by the employee.
        /// </summary>
        public void UpdateVerificationAfterResponse(bool? verified, WcfEmployee employee, int? verificationId)
        {
            if (verified == true)
            {
                VerificationCompleted(verificationId);
            }
            else if (verified == false && verificationId.HasValue)
            {
                ActivateStatus(ToolStatuses.NeedsVerified, employee, verificationId, StatusLogReasons.None);
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Records that the user declined the tool's return verification; the log goes out with the tool's next update.</summary>
        /// <param name="eventInfo">The device's event context.</param>
        /// <param name="date">When; now when null.</param>
        public void AddToolReturnVerificationDeclinedEventLog(EventLogInfo eventInfo, DateTime? date)
        {
            mExtraEventLogs.Add(ToolConfirmationLogBuilder.ReturnVerificationDeclined(eventInfo, date, IssuedTool?.IssuedTool.EmployeeId, Id,
                ToolInfo.HomeLocationID, Drawer));
            NotifyChanged();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Undoes the status changes of this session: statuses set are taken off again and statuses
        /// cleared are shown again, so the next update carries no status change.
        /// </summary>
        public void UndoStatusChanges()
        {
            if (mStatusChanges.Count == 0)
            {
                return;
            }
            foreach (WcfToolStatusUpdate change in mStatusChanges.ToList())
            {
                if (change.ForceHistoryRecord)
                {
                    WcfToolStatus status = change.ToolStatus;
                    mStatuses.Add(new ToolStatusDisplay(status, mCache.GetStatusType(status.StatusID), mCache.GetEmployee(status.EmployeeID), OnStatusCleared));
                }
                else
                {
                    ToolStatusDisplay added = mStatuses.FirstOrDefault(s => s.ToolStatus == change.ToolStatus);
                    if (added != null)
                    {
                        mStatuses.Remove(added);
                    }
                }
            }
            mStatusChanges.Clear();
            NotifyChanged();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The event logs gathered on the tool that go out with its next update.</summary>
        public List<WcfEventLog> GetExtraEventLogs()
        {
            return mExtraEventLogs.ToList();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The tool change for everything changed on the tool: the tool record (in its new pocket),
        /// the issue and return, and the status changes, all stamped with the time; the employee
        /// is the one the changes are made by (and issued to, unless issued to another).
        /// </summary>
        public WcfToolChangeUpdate WcfUpdate(DateTime timeStamp, WcfEmployee employee)
        {
            WcfTool tool = CopyOfTool();
            if (mNewPocketId.HasValue)
            {
                tool.PocketID = mNewPocketId.Value < 0 ? (int?)null : mNewPocketId.Value;
            }

            WcfIssuedToolChange issuedToolChange = null;
            if (mPendingIssues.Count > 0 || mPendingReturnQuantity > 0)
            {
                var lastIssue = mPendingIssues.LastOrDefault();
                issuedToolChange = new WcfIssuedToolChange
                {
                    EmployeeId = lastIssue.Employee?.Id ?? employee?.Id ?? -1,
                    LocationId = lastIssue.LocationId,
                    QuantityToIssue = mPendingIssues.Count,
                    QuantityToReturn = mPendingReturnQuantity,
                };
            }

            WcfToolStatusUpdate[] statusChanges = mStatusChanges
                .Select(c => new WcfToolStatusUpdate(
                    new WcfToolStatus
                    {
                        ToolID = Id,
                        StatusID = c.ToolStatus.StatusID,
                        EmployeeID = c.ToolStatus.EmployeeID,
                        DateApplied = timeStamp,
                        Info = c.ToolStatus.Info,
                    },
                    c.EmployeeId ?? employee?.Id, c.LogReasons, c.ForceHistoryRecord))
                .ToArray();

            return new WcfToolChangeUpdate(Id, tool, issuedToolChange, statusChanges, null, null, mExtraEventLogs.ToArray(), null, mNewPocketId);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>A status of this tool was cleared: it leaves the shown statuses and is ended with the next update.</summary>
        private void OnStatusCleared(ToolStatusDisplay status)
        {
            mStatuses.Remove(status);
            int pendingSet = mStatusChanges.FindIndex(c => !c.ForceHistoryRecord && c.ToolStatus == status.ToolStatus);
            if (pendingSet >= 0)
            {
                // Set and cleared in this session: nothing to change.
                mStatusChanges.RemoveAt(pendingSet);
            }
            else
            {
                mStatusChanges.Add(new WcfToolStatusUpdate(status.ToolStatus, null, StatusLogReasons.None, true));
            }
            NotifyChanged();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The issues held now: the stored ones (less this session's returns, oldest first), then this session's.</summary>
        private List<IssuedToolDisplay> GetCurrentIssues()
        {
            var issues = new List<IssuedToolDisplay>();
            decimal returned = mPendingReturnQuantity;
            foreach (WcfIssuedTool issue in mStoredIssues)
            {
                decimal held = issue.Quantity > 0 ? issue.Quantity : 1m;
                decimal taken = Math.Min(held, returned);
                returned -= taken;
                if (held > taken)
                {
                    issues.Add(new IssuedToolDisplay(issue, mCache.GetEmployee(issue.EmployeeId), IssueLocation(issue.LocationId), IssueGeneric(issue.GenericId)));
                }
            }
            foreach (var (employee, locationId, time) in mPendingIssues)
            {
                var issue = new WcfIssuedTool
                {
                    ToolId = Id,
                    EmployeeId = employee?.Id ?? -1,
                    LocationId = locationId,
                    LoggingToolId = Id,
                    Quantity = 1m,
                    DateIssued = time,
                };
                issues.Add(new IssuedToolDisplay(issue, employee, IssueLocation(locationId), null));
            }
            return issues;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The location an issue names, as read; one with only its ID when not read; null for none.</summary>
        private WcfLocation IssueLocation(int? locationId)
        {
            if (!locationId.HasValue)
            {
                return null;
            }
            return mCache.GetLocation(locationId.Value) ?? new WcfLocation(LocationTypes.Undetermined) { Id = locationId.Value };
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The generic location an issue names (with only its ID); null for none.</summary>
        private static WcfLocationGeneric IssueGeneric(int? genericId)
        {
            return genericId.HasValue ? new WcfLocationGeneric { Id = genericId.Value } : null;
        }

        //---------------------------------------------------------------------------------------------
        private bool HasPendingVerification(int? employeeId)
        {
            ToolStatusDisplay status = GetToolStatusDisplay(ToolStatuses.NeedsVerified);
            return status != null && (!employeeId.HasValue || status.ToolStatus.EmployeeID == employeeId);
        }

        //---------------------------------------------------------------------------------------------
        private WcfTool CopyOfTool()
        {
            WcfTool t = ToolInfo;
            return new WcfTool(t.ID, t.Deactivated, t.MasterToolID, t.DefaultToolID, t.HomeLocationID, t.DeviceLocationID, t.PocketID, t.SerialNumber,
                t.CustomerID, t.ParentToolID, t.User01, t.User02, t.Quantity, t.MinimumQuantity, t.ColorTag, t.Tag);
        }

        //---------------------------------------------------------------------------------------------
        private void NotifyChanged()
        {
            OnPropertyChanged(string.Empty);
            foreach (Action<ToolDisplay> callback in ChangedCallbacks.Values.ToList())
            {
                callback(this);
            }
        }
    }
}
