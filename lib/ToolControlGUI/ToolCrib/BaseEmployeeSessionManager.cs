using System;
using System.Data.Common;
using System.Linq;
using System.Windows.Input;
using Common;
using Microsoft.Practices.Composite.Presentation.Events;
using ToolControlDatabase.DisplayClasses;
using ToolControlDatabase.Update;
using ToolControlGUI.HardwareInterfaces;
using ToolControlGUI.Shared;
using ToolControlGUI.Tools;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlGUI.ToolCrib
{
    /// <summary>
    /// A tool crib session: the attendant issues tools of the crib to the employee of the session
    /// and takes tools back. A scanned tool tag issues the tool (or takes it back when the
    /// employee holds it); a scanned badge of another employee goes to
    /// <see cref="NonSessionEmployeeScanHandler"/>. The changes are kept in the session's list
    /// until <see cref="ExecuteCommit"/> saves them and ends the session.
    /// </summary>
    public abstract class BaseEmployeeSessionManager : NotifyPropertyChangedBase, IDisposable
    {
        /// <summary>The display the session runs on.</summary>
        protected readonly IDisplayManagerInfo mInfo;

        private readonly Action<string> mExitCallback;
        private readonly WcfConfig mConfig;
        private readonly object mCommitLock = new object();
        private bool mCommitted;

        //---------------------------------------------------------------------------------------------
        /// <param name="info">The display the session runs on.</param>
        /// <param name="exitCallback">Called when the session ends, with the employee's signature (null for none); null for no call.</param>
        /// <param name="sessionEmployee">The employee of the session.</param>
        /// <param name="deviceLocationId">The crib's location.</param>
        /// <param name="config">The crib's configuration.</param>
        protected BaseEmployeeSessionManager(IDisplayManagerInfo info, Action<string> exitCallback, WcfEmployee sessionEmployee, int deviceLocationId,
            WcfConfig config)
        {
            mInfo = info;
            mExitCallback = exitCallback;
            mConfig = config;
            SessionEmployee = sessionEmployee;
            DeviceLocationId = deviceLocationId;
            SessionTools = new SessionToolListVM(info, sessionEmployee, deviceLocationId);
            CommitCommand = new AdvancedCommand(info?.ErrorHandlerFactory, ConditionLocations.TCSessionMGR_LogOut_InTCApp)
            {
                CanExecuteDelegate = x => !mCommitted,
                ExecuteDelegate = x => ExecuteCommit(false)
            };
            mInfo.EventManager.GetEvent<UserScanReceivedEvent>().Subscribe(OnUserScanReceived, ThreadOption.BackgroundThread, true);
            Log.Write($"Tool crib session of employee {sessionEmployee?.Id} at {deviceLocationId} started");
        }

        /// <summary>The employee of the session.</summary>
        public WcfEmployee SessionEmployee { get; }

        public int DeviceLocationId { get; }

        /// <summary>The crib's tools, with the changes of the session.</summary>
        public AbstractToolDisplayListVM SessionTools { get; }

        /// <summary>Saves the session and ends it.</summary>
        public ICommand CommitCommand { get; }

        /// <summary>Whether the session's screen is the one shown.</summary>
        public bool IsSelected { get; set; }

        /// <summary>The text at the top of the session's screen.</summary>
        public string Instructions => $"{GUIStrings.ToolCrib}: {SessionEmployee?.DisplayName}";

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Saves the changes of the session (when there are any, or always when
        /// <paramref name="forced"/>) and ends it; runs once.
        /// </summary>
        public void ExecuteCommit(bool forced)
        {
            lock (mCommitLock)
            {
                if (mCommitted)
                {
                    return;
                }
                mCommitted = true;
            }
            CommitProcessResults result = new ToolCribTransactionCommitProcess(SessionTools.Tools.ToList(), null, mInfo, DeviceLocationId, SessionEmployee, mConfig)
                .Commit();
            Log.Write($"Tool crib session of employee {SessionEmployee?.Id} ended{(forced ? " (forced)" : string.Empty)}: {result.Result.DevInfo()}");
            if (result.Result.Condition != ConditionCodes.Success)
            {
                new ErrorMessageOverlayVM(result.Result, mInfo).Launch();
            }
            ExitCallbackInvoke(mExitCallback, null);
        }

        //---------------------------------------------------------------------------------------------
        public virtual void Dispose()
        {
            mInfo.EventManager.GetEvent<UserScanReceivedEvent>().Unsubscribe(OnUserScanReceived);
            SessionTools.Dispose();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>A badge of an employee other than the session's was scanned; by default it is only logged.</summary>
        protected virtual void NonSessionEmployeeScanHandler(DbConnection dbConnection, UserScanData scanData, WcfEmployee employee)
        {
            Log.Write($"Badge of employee {employee.Id} scanned during the session of {SessionEmployee?.Id}; ignored");
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The session ended: calls the exit callback with the employee's signature.</summary>
        protected virtual void ExitCallbackInvoke(Action<string> callback, string sigString)
        {
            callback?.Invoke(sigString);
        }

        //---------------------------------------------------------------------------------------------
        private void OnUserScanReceived(UserScanData scanData)
        {
            if (mCommitted || string.IsNullOrWhiteSpace(scanData?.ScanValue))
            {
                return;
            }
            mInfo.ErrorHandlerFactory(() =>
            {
                DisplayDbReader.Run(mInfo, connection =>
                {
                    WcfEmployee employee = new EmployeeDb(connection, false).GetByBadge(scanData.ScanValue);
                    if (employee != null)
                    {
                        if (employee.Id != SessionEmployee?.Id)
                        {
                            NonSessionEmployeeScanHandler(connection, scanData, employee);
                        }
                        return;
                    }
                    ToolDisplay tool = SessionTools.Tools.FirstOrDefault(t => string.Equals(t.ToolInfo.Tag, scanData.ScanValue, StringComparison.OrdinalIgnoreCase));
                    if (tool == null)
                    {
                        Log.Write($"Scan {scanData.ScanValue} is no badge and no tool of the crib");
                        mInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.Error));
                        return;
                    }
                    ToggleIssue(tool);
                });
            }, ConditionLocations.TOOL);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Issues the tool to the session's employee, or takes it back when they hold it (undoing the session's own change first).</summary>
        private void ToggleIssue(ToolDisplay tool)
        {
            if (tool.CanCancelIssue())
            {
                tool.IssueCancel(1);
            }
            else if (tool.CanCancelReturn())
            {
                tool.ReturnCancel(1);
            }
            else if (tool.IsIssuedForEmployee(SessionEmployee?.Id))
            {
                tool.Return();
            }
            else
            {
                tool.IssueOne(SessionEmployee, mInfo.EventInfo);
            }
            Log.Write($"Tool {tool.Id} {(tool.IsIssuedForEmployee(SessionEmployee?.Id) ? "issued to" : "taken back from")} employee {SessionEmployee?.Id}");
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The crib's tool list of a session.</summary>
        private sealed class SessionToolListVM : DelayedCommitToolDisplayListVM
        {
            public SessionToolListVM(IDisplayManagerInfo info, WcfEmployee employee, int deviceLocationId)
                : base(info, employee, deviceLocationId)
            {
                Refresh();
            }
        }
    }
}
