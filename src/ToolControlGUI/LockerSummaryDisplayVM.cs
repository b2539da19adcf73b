/*
 * View model for the locker summary overlay. It lists the tools issued and returned in the current
 * session and the tools the current employee still has out. The constructor reads everything from
 * the database once, builds three collection views on the UI thread and picks the starting filter.
 * SelectedFilterMode then switches ActiveView among those views. Outside audit mode, a one-second
 * countdown started by Activate and restarted by ResetTimer submits a Timeout response when it
 * reaches zero. A submitted response disposes the timer, finishes the overlay and passes the
 * response to the callback, which is then dropped.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Common;
using Common.Timers;
using ToolControlDatabase;
using ToolControlDatabase.DisplayClasses;
using ToolControlDatabase.Getters;
using ToolControlDevice;
using ToolControlDevice.Hardware.Locker;
using ToolControlGUI.Shared;
using ToolControlGUI.Tools;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlGUI
{
    public class LockerSummaryDisplayVM : AbstractOverlayVM,IToolGridDevice
    {
        /// <summary>
        /// Seconds left before the countdown submits a Timeout. Timer ticks decrement it under
        /// mTimerLockObject.
        /// </summary>
        private int mTimeoutSecsLeft;
        private Func<string> mPrimaryHeaderGetter;
        private LockerSummaryScreenFilterSelect mSelectedFilterMode;
        private Action<LockerSummaryScreenResponses> mCallback;
        /// <summary>
        /// Guards creation, stopping and disposal of mTimeoutTimer and the countdown decrement.
        /// Timer ticks and UI commands can run on different threads.
        /// </summary>
        private readonly object mTimerLockObject = new object();
        private const int TIMEOUT_VALUE_RELOAD_SECS = 10;
        private ICollectionView mIssuedView;
        private ICollectionView mReturnedView;
        private ICollectionView mStillOutView;

        public LockerSummaryDisplayVM(IDeviceInfo info, List<WcfToolChangeUpdate> theUpdate, Action<LockerSummaryScreenResponses> callback, bool isAuditMode = false, bool isAuditPrematureClose = false)
            : base(info)
        {
            IsAuditMode = isAuditMode;

            // Rescan is disabled only for a premature close in audit mode. Either flag alone gives
            // the standard instructions with rescan enabled.
            if (isAuditMode && isAuditPrematureClose)
            {
                EnableRescan = false;
                AuditModeInstructions = GUIStrings.AuditDoorClosedTooEarly + "\n" +
                                        GUIStrings.AuditDoorClosedEarlyUserOptions;
                
            }
            else
            {
                EnableRescan = true;
                AuditModeInstructions = GUIStrings.AuditToolsIssuedOrReturned + "\n" +
                                        GUIStrings.InvalidatesAuditConfirmations + "\n" +
                                        GUIStrings.AuditToolsIssuedOrReturnedUserOptions;
            }

            // An update with no IssuedToolChange compares as false, so it is counted in neither
            // total.
            IssuedCount = theUpdate.Count(t=>t.IssuedToolChange?.QuantityToIssue > 0);
            ReturnCount = theUpdate.Count(t => t.IssuedToolChange?.QuantityToReturn > 0);

            List<ToolDisplay> issuedToolsList = new List<ToolDisplay>();
            List<ToolDisplay> returnedToolsList = new List<ToolDisplay>();
            List<ToolDisplay> stillOutstandingToolsList = new List<ToolDisplay>();
            using (DbConnection connection = DalFactory.GetDbConnection(info.DbConnectionString))
            {
                connection.Open();
                ToolDisplayCache cache = new ToolDisplayCache(connection,Info.UserDefinedFieldCache);
                mPrimaryHeaderGetter = cache.PrimaryHeaderGetter;
                ToolDisplayGetter getter = new ToolDisplayGetter(connection, cache,Info.UserDefinedFieldCache);
                foreach (var t in theUpdate.Where(t => t.IssuedToolChange?.QuantityToIssue > 0))
                {
                    ToolDisplay tool = getter.GetByPrimaryKey(t.Id);
                    // Marks the loaded display copy as issued to the current employee, so the
                    // summary lists it in its issued state.
                    tool.IssueOne(info.CurrentEmployee, info.EventInfo);
                    issuedToolsList.Add(tool);
                }
                foreach (var t in theUpdate.Where(t => t.IssuedToolChange?.QuantityToReturn > 0))
                {
                    returnedToolsList.Add(getter.GetByPrimaryKey(t.Id));
                }
                // Still outstanding means issued to this employee before, not returned in this
                // session, plus everything issued now. For example, with A and B already out, A
                // returned and C issued, the list holds B and C and the count is 2.
                foreach (var prevIssued in new ToolControlDatabase.Update.IssuedToolDb(connection).GetListOfAllIssuedToEmployee(info.CurrentEmployee.Id))
                {
                    if (!returnedToolsList.Any(t => t.Id == prevIssued.ToolId))
                    {
                        stillOutstandingToolsList.Add(getter.GetByPrimaryKey(prevIssued.ToolId));
                    }
                }
                stillOutstandingToolsList.AddRange(issuedToolsList);
            }

            string brushName;
            // Brush priority: an alerted tool not managed out of the box picks the alert brush.
            // Otherwise any tool not managed out of the box picks the warning brush. A non-empty
            // list of only managed-out tools picks the managed-out brush, and an empty list picks
            // the okay brush.
            if (stillOutstandingToolsList.Any(t => t.IsStatusAlerted && !t.IsManagedOutOfBox))
                brushName = "StdAlertBrush";
            else if (stillOutstandingToolsList.Any(t => !t.IsManagedOutOfBox))
                brushName = "StdWarningBrush";
            else if (stillOutstandingToolsList.Count > 0)
                brushName = "StdMgdOutBrush";
            else
                brushName = "StdOkayBrush";
            TotalOutstandingBackgroundBrush = (Brush)Application.Current.FindResource(brushName);

            // The views are created on the UI thread and must exist before SelectedFilterMode is
            // set below, because its setter copies one of them into ActiveView.
            ThreadHelper.LaunchOnUIThreadWithExceptionsOnCallingThread(() =>
            {
                mReturnedView = CollectionViewSource.GetDefaultView(returnedToolsList);
                mIssuedView = CollectionViewSource.GetDefaultView(issuedToolsList);
                mStillOutView = CollectionViewSource.GetDefaultView(stillOutstandingToolsList);
            });


            TotalOutstandingForUserCount = stillOutstandingToolsList.Count;

            // The starting filter prefers this session's issues, then returns, then remaining
            // tools outside audit mode. With nothing to show, it falls back to the issued view.
            if (IssuedCount > 0)
                SelectedFilterMode = LockerSummaryScreenFilterSelect.CurrentSessionIssued;
            else if (ReturnCount > 0)
                SelectedFilterMode = LockerSummaryScreenFilterSelect.CurrentSessionReturned;
            else if(TotalOutstandingForUserCount > 0 && !IsAuditMode)
                SelectedFilterMode = LockerSummaryScreenFilterSelect.RemainingIssuedTools;
            else
                SelectedFilterMode = LockerSummaryScreenFilterSelect.CurrentSessionIssued;



            mCallback = callback;
            UserResponseCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.LockerSummaryScreen_Submit, HandlerType.Ui)
            {
                CanExecuteDelegate = x=>true,
                ExecuteDelegate = x =>
                {
                    // The command parameter must be a LockerSummaryScreenResponses value, or the
                    // cast throws.
                    UserResponseCommandExecute((LockerSummaryScreenResponses)x);
                }
            };
            UserFilterSelectCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.LockerSummaryScreen_FilterSelect, HandlerType.Ui)
            {
                CanExecuteDelegate = x=>true,
                ExecuteDelegate = x =>
                {
                    UserFilterSelectCommandExecute((LockerSummaryScreenFilterSelect)x);
                }
            };
        }

        /// <summary>
        /// Called on user input to restart the countdown at 10 seconds.
        /// </summary>
        public void ResetTimer()
        {
            Log.Write("User input");
            TimerStart(TIMEOUT_VALUE_RELOAD_SECS);
        }

        private Common.Timers.PeriodicTimer mTimeoutTimer;

        public override void Activate()
        {
            // The first countdown after activation is 5 seconds, shorter than the reload after
            // user input.
            TimerStart(5);
        }

        #region User Command Handlers
        public ICommand UserResponseCommand { get; }
        public ICommand UserFilterSelectCommand { get; }

        private void UserResponseCommandExecute(LockerSummaryScreenResponses response)
        {
            Log.Write($"User input {response}");
            lock (mTimerLockObject)
            {
                // Disposes and forgets the timer under the lock, so a later TimerStart would
                // create a new one.
                if (mTimeoutTimer != null)
                {
                    mTimeoutTimer.Dispose();
                    mTimeoutTimer = null;
                }
            }
            OnFinished();
            mCallback?.Invoke(response);
            // Cleared after the call, so a later response finds no callback to invoke.
            mCallback = null;
        }

        private void UserFilterSelectCommandExecute(LockerSummaryScreenFilterSelect selection)
        {
            Log.Write($"User input {selection}");
            SelectedFilterMode = selection;
        }

        private void TimerStart(int seconds)
        {
            lock (mTimerLockObject)
            {
                // An existing timer is stopped even in audit mode, where no countdown is
                // restarted.
                mTimeoutTimer?.Stop();

                if (!IsAuditMode)
                {
                    TimeoutSecsLeft = seconds;
                    if (mTimeoutTimer == null)
                    {
                        // Created only when no timer exists; later restarts reuse it through Reset
                        // with the one-second period.
                        mTimeoutTimer = new PeriodicTimer(delegate
                        {
                            // The decrement is locked, but the zero check reads the value
                            // afterwards. Reaching zero submits Timeout, which disposes this
                            // timer.
                            lock (mTimerLockObject)
                                TimeoutSecsLeft--;
                            if (TimeoutSecsLeft == 0)
                                UserResponseCommandExecute(LockerSummaryScreenResponses.Timeout);
                        }, 1000);
                        mTimeoutTimer.Start();
                    }
                    else
                        mTimeoutTimer.Reset(1000);
                }
            }
        }
        #endregion
        #region Binding Helpers

        public int TimeoutSecsLeft
        {
            get => mTimeoutSecsLeft;
            set
            {
                mTimeoutSecsLeft = value;
                OnPropertyChanged(nameof(TimeoutSecsLeft));
            }
        }

        /// <summary>
        /// Calls the header getter captured from the tool cache in the constructor.
        /// </summary>
        public string PrimaryHeader => mPrimaryHeaderGetter();

        #endregion

        public ICollectionView ActiveView { get; protected set; }

        public LockerSummaryScreenFilterSelect SelectedFilterMode
        {
            get => mSelectedFilterMode;
            set
            {
                mSelectedFilterMode = value;
                // Any value other than the three listed throws NotImplementedException after the
                // field has already been stored.
                switch (value)
                {
                    case LockerSummaryScreenFilterSelect.CurrentSessionIssued:
                        ActiveView = mIssuedView;
                        break;
                    case LockerSummaryScreenFilterSelect.CurrentSessionReturned:
                        ActiveView = mReturnedView;
                        break;
                    case LockerSummaryScreenFilterSelect.RemainingIssuedTools:
                        ActiveView = mStillOutView;
                        break;
                    default:
                        throw new NotImplementedException();
                }
                // Both notifications are raised, so bindings pick up the new filter and the list
                // that goes with it.
                OnPropertyChanged(nameof(SelectedFilterMode));
                OnPropertyChanged(nameof(ActiveView));
            }
        }
        public bool IsAuditMode { get; }
        public string AuditModeInstructions { get; }

        public bool EnableRescan { get;  }

        public int IssuedCount { get; }
        public int ReturnCount { get; }
        public int TotalOutstandingForUserCount { get; }
        public Brush TotalOutstandingBackgroundBrush { get; }
    }
}
