using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using ToolControlDatabase.DisplayClasses;
using ToolControlGUI.Tools;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlGUI.ToolCrib
{
    /// <summary>
    /// Saves a tool crib (or portal) transaction in the background: after an optional last check,
    /// every tool of the transaction that was changed is saved in one go, stamped with one time
    /// and the employee; then the receipt is printed (when a print callback is given) and the
    /// result is handed to the callback of <see cref="Start"/>, once.
    /// </summary>
    public class ToolCribTransactionCommitProcess
    {
        private readonly List<ToolDisplay> mTools;
        private readonly List<IToolDisplay> mConfirmedTools;
        private readonly IDisplayManagerInfo mInfo;
        private readonly int mDeviceLocationId;
        private readonly WcfEmployee mEmployee;
        private readonly WcfConfig mConfig;
        private readonly Func<bool> mIsValidToCommit;
        private readonly Action<(List<ToolDisplay> NotIssued, List<ToolDisplay> Issued)> mPrintReceiptCallback;

        //---------------------------------------------------------------------------------------------
        /// <param name="tools">The tools of the transaction (those changed are saved).</param>
        /// <param name="confirmedTools">Tools the user confirmed during the transaction (logged with it).</param>
        /// <param name="info">The display the transaction runs on.</param>
        /// <param name="deviceLocationId">The device's location.</param>
        /// <param name="employee">The employee of the transaction.</param>
        /// <param name="config">The device's configuration.</param>
        /// <param name="isValidToCommit">A last check before saving; false cancels the commit. Null: none.</param>
        /// <param name="printReceiptCallback">Prints the receipt of the tools taken back and issued; null: no receipt.</param>
        public ToolCribTransactionCommitProcess(List<ToolDisplay> tools, List<IToolDisplay> confirmedTools, IDisplayManagerInfo info, int deviceLocationId,
            WcfEmployee employee, WcfConfig config, Func<bool> isValidToCommit = null,
            Action<(List<ToolDisplay> NotIssued, List<ToolDisplay> Issued)> printReceiptCallback = null)
        {
            mTools = tools ?? new List<ToolDisplay>();
            mConfirmedTools = confirmedTools ?? new List<IToolDisplay>();
            mInfo = info;
            mDeviceLocationId = deviceLocationId;
            mEmployee = employee;
            mConfig = config;
            mIsValidToCommit = isValidToCommit;
            mPrintReceiptCallback = printReceiptCallback;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Runs the commit in the background; the callback gets the result.</summary>
        public void Start(Action<CommitProcessResults> completedCallback)
        {
            ThreadHelper.BackgroundTaskWithExceptionLoggingAsync(() => completedCallback?.Invoke(Commit()));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Runs the commit on the calling thread and returns its result.</summary>
        public CommitProcessResults Commit()
        {
            try
            {
                if (mIsValidToCommit != null && !mIsValidToCommit())
                {
                    Log.Write("Transaction commit cancelled by its last check");
                    return new CommitProcessResults(new ConditionInfo(ConditionCodes.Cancelled, ConditionLocations.CheckOutCommand), null, null);
                }

                List<ToolDisplay> changed = mTools.Where(t => t.IsChanged).ToList();
                List<ToolDisplay> issued = changed.Where(t => t.CanCancelIssue()).ToList();
                List<ToolDisplay> notIssued = changed.Where(t => t.CanCancelReturn()).ToList();
                DateTime timeStamp = DateTime.UtcNow;
                foreach (IGrouping<int, ToolDisplay> held in changed.GroupBy(t => t.ToolInfo.DeviceLocationID))
                {
                    ToolChangeUpdaterFactory.ExecuteUpdater(mInfo, held.Select(t => t.WcfUpdate(timeStamp, mEmployee)).ToList(), held.Key, mDeviceLocationId);
                }
                Log.Write($"Transaction of employee {mEmployee?.Id} at {mDeviceLocationId} saved: {issued.Count} issued, {notIssued.Count} taken back, "
                    + $"{changed.Count} changed, {mConfirmedTools.Count} confirmed (crib session timeout {mConfig?.CribSessionTimeoutSeconds} s)");

                try
                {
                    mPrintReceiptCallback?.Invoke((notIssued, issued));
                }
                catch (Exception ex)
                {
                    Log.Write(Log.Type.Warning, $"Receipt not printed: {ex.Message}");
                }
                return new CommitProcessResults(new ConditionInfo(ConditionCodes.Success, ConditionLocations.CheckOutCommand), issued, notIssued);
            }
            catch (ToolControlException ex)
            {
                Log.Write(ex);
                return new CommitProcessResults(ex.Condition, null, null);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                return new CommitProcessResults(new ConditionInfo(ConditionCodes.DatabaseWriteFailed, ConditionLocations.CheckOutCommand, ex.Message), null, null);
            }
        }
    }
}
