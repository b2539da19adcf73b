/*
 * Runs one portal session for the logged-in employee by sorting RFID tags read at the portal into
 * three lists: tools being issued (the not-selected list), tools being returned (the selected
 * list) and tools edited outside the sorting. The user then commits either a check-out or a
 * return. Tags come first from the initial read set on Activate and later from rescans, and all
 * pass through HandleScannedTags and CompleteHandleScannedTags, which mark each tool issued or
 * returned before placing it. The commit flags are set under mCommitLock, so a second check-out or
 * return cannot start while one runs or after the inactivity timeout. Each commit ends in a
 * completion handler that clears mIsCommitting before calling OnFinished, because OnFinished only
 * disposes the monitor and tool list once no commit is running.
 */
using Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Data;
using System.ComponentModel;
using System.Windows.Input;
using ToolControlGUI;
using ToolControlDatabase.DisplayClasses;
using ToolControlGUI.Shared;
using ToolControlDevice.Hardware.RfidReaders;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlGUI.Tools;
using ToolControlGUI.Tools.Selectors;
using ToolControlGUI.ToolCrib;
using ToolControlDevice.StateManagers;
using System.Xml.Linq;
using ToolControlGUI.Printer;

namespace ToolControlDevice.Hardware.Portal.UserControls
{
    /* This class is used by both the desk and wall portals.  However the GUI element it connects to is different
     * for each mode. */
    public class PortalSessionManagerVM : ToolSelectVM<ToolDisplay>
    {
        /// <summary>
        /// Tag strings from the read set given to the constructor; a null set or null tag list
        /// gives an empty list, and Activate sorts these tags.
        /// </summary>
        private List<string> mInitialReadSetTags;
        /// <summary>
        /// Guards each check of mIsCommitting and mInactivityTimedOut together with the write that
        /// follows it, in both commit commands and the timeout handler.
        /// </summary>
        private readonly object mCommitLock = new object();
        /// <summary>
        /// Passed unchanged to every ToolCribTransactionCommitProcess this class starts.
        /// </summary>
        private List<IToolDisplay> mConfirmedTools = new List<IToolDisplay>();
        /// <summary>
        /// Invoked after the rescan progress overlay completes to request a portal image.
        /// </summary>
        private Action<PortalImageTriggerEvents> mTakeImageCallback;
        private IMainHwInterface mHardwareInterface;
        private IPortalHAL mPortalHardware;
        /// <summary>
        /// Called when a session ends: true after a successful check-out, false after a return, a
        /// cancel, or a failed commit that followed the inactivity timeout.
        /// </summary>
        private Action<bool> mCallback;
        private PortalLogoutMonitor mAutoLogoutMonitor;
        /// <summary>
        /// True from the start of a check-out or return until its completion handler runs; it
        /// disables both commit commands and the rescan, and makes OnFinished skip disposal.
        /// </summary>
        private bool mIsCommitting;
        /// <summary>
        /// Chooses how OnInactivityTimeout closes overlays when the timeout arrives during a
        /// commit.
        /// </summary>
        private bool mCommitIsCheckOut;
        /// <summary>
        /// Once set it stays set; every command that checks it is disabled, and a failed commit
        /// ends the session instead of leaving it open for another try.
        /// </summary>
        private bool mInactivityTimedOut;
        /// <summary>
        /// Starts true because the other-edits list starts empty.
        /// </summary>
        private bool mOtherEditsIsEmpty = true;
        private CollectionViewSource mOtherEditsCollectionViewSource;
        /// <summary>
        /// While true, OnToolChangedCallback ignores change notifications, so changes made by this
        /// class's own sorting do not land in the other-edits list.
        /// </summary>
        private bool mSortingListActive;
        private bool mSelectedIsEmpty;
        private bool mNotSelectedIsEmpty;

        public PortalSessionManagerVM(IDeviceInfo deviceInfo, IMainHwInterface hardwareInterface, RfidReadSet initialTagSet, Action<bool> callbackWithOpenFrontDoor, Action<PortalImageTriggerEvents> takeImageCallback)
            : base(deviceInfo, string.Empty, GUIStrings.PortalSessionIssueSectionLabel, GUIStrings.PortalSessionReturningSectionLabel, new List<ToolDisplay>(), new List<ToolDisplay>(), emptySectionPrompt: GUIStrings.PortalSessionEmptySectionLabel)
        {
            DeviceInfo = deviceInfo;
            mHardwareInterface = hardwareInterface;
            mCallback = callbackWithOpenFrontDoor;
            mTakeImageCallback = takeImageCallback;
            mInitialReadSetTags = initialTagSet?.ReadTagInfoList?.Select(ti => ti.EpcTag)?.ToList() ?? new List<string>();
            // The tool list reports each changed tool to OnToolChangedCallback, which is how edits
            // not made by the scan sorting reach the other-edits list.
            ToolListManager = new PortalTransactionToolListVM(deviceInfo, deviceInfo.SessionEmployee, deviceInfo.DeviceLocation.Id, OnToolChangedCallback);
            CheckOutCommand = new AdvancedCommand(deviceInfo.ErrorHandlerFactory, ConditionLocations.CheckOutCommand, HandlerType.NotifyUser)
            {
                CanExecuteDelegate = x => CheckOutCommandCanExecute(),
                ExecuteDelegate = x => CheckOutCommandExecute()
            };

            RescanCommand = new AdvancedCommand(deviceInfo.ErrorHandlerFactory, ConditionLocations.RescanCommand, HandlerType.NotifyUser)
            {
                CanExecuteDelegate = x => RescanCommandCanExecute(),
                ExecuteDelegate = x => RescanCommandExecute()
            };

            DiscardChangesCommand = new AdvancedCommand(deviceInfo.ErrorHandlerFactory, ConditionLocations.DiscardChangesCommand, HandlerType.NotifyUser)
            {
                CanExecuteDelegate = x => true,
                ExecuteDelegate = x => DiscardChangesCommandExecute(x as ToolDisplay)
            };

            EditInstanceStatusCommand = new AdvancedCommand(Info.ErrorHandlerFactory, ConditionLocations.EditInstanceStatusCommand, HandlerType.NotifyUser)
            {
                CanExecuteDelegate = x => Info.IsEmployeeLoggedIn,
                ExecuteDelegate = x => EditInstanceStatusCommandExecute(x)
            };


            //have to create these on the UI thread before the searchbox gets rendered and searches it.
            ThreadHelper.LaunchOnUIThreadWithExceptionsOnCallingThread(() =>
            {
                OtherEditsCollection = new ObservableCollectionRange<ToolDisplay>();
                mOtherEditsCollectionViewSource = new CollectionViewSource { Source = OtherEditsCollection };
                OtherEditsCollectionView = mOtherEditsCollectionViewSource.View;
            });

            // The monitor's timeout ends the session through OnInactivityTimeout; OnFinished
            // unsubscribes the handler and disposes the monitor.
            mAutoLogoutMonitor = new PortalLogoutMonitor(DeviceInfo);
            mAutoLogoutMonitor.InactivityTimeoutEvent += OnInactivityTimeout;

            DeviceInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.None, GUIStrings.PortalPostToolScanPrompt));
        }

        public override void Activate()
        {
            // Sorts the tags from the initial read set into the lists before the base class
            // activates; this may open the other-users prompt and issues or returns tools.
            HandleScannedTags(mInitialReadSetTags);
            base.Activate();
        }

        private void OnInactivityTimeout()
        {
            lock (mCommitLock)
            {
                // A repeated timeout is only logged; the flag is set again and the rest of the
                // handler runs again.
                if (mInactivityTimedOut)
                    Log.Write(Log.Type.DEBUG, "Inactivity timer already fired, trying again.");

                mInactivityTimedOut = true;
            }

            DeviceInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.Done, null));

            // With no commit running the session is cancelled, which reports false to mCallback;
            // during a commit only the overlays are closed, as completed for a check-out and
            // skipped for a return, and the commit's completion handler then ends the session.
            if (!mIsCommitting)
                CancelCommandExecute();
            else if (DeviceInfo is IMediator mediator)
                mediator.CloseAllOverlays(mCommitIsCheckOut ? OverlayFinishTypes.OperationCompleted : OverlayFinishTypes.OperationSkipped);
        }

        public IDeviceInfo DeviceInfo { get; }

        public AbstractToolDisplayListVM ToolListManager { get; }

        public ObservableCollectionRange<ToolDisplay> OtherEditsCollection { get; set; }
        public ICollectionView OtherEditsCollectionView { get; protected set; }

        public ICommand DiscardChangesCommand { get; }

        public ICommand EditInstanceStatusCommand { get; }

        /// <summary>
        /// Drops an outside edit: the tool leaves the other-edits list and ToolListManager reloads
        /// it by Id, with mSortingListActive set so any change notification raised by the reload is
        /// ignored.
        /// </summary>
        private void DiscardChangesCommandExecute(ToolDisplay toolDisplay)
        {
            mSortingListActive = true;
            OtherEditsCollection.Remove(toolDisplay);
            var ptl = (PortalTransactionToolListVM)ToolListManager;
            ptl.ReloadTool(toolDisplay.Id);
            OtherEditsIsEmpty = OtherEditsCollection.Count == 0;
            mSortingListActive = false;
        }

        private void OnToolChangedCallback(ToolDisplay changedTool)
        {
            // A changed tool is recorded once, and only if it is not already in the issue, return
            // or other-edits list by Id; changes raised while the lists are being sorted are
            // ignored.
            if (mSortingListActive || NotSelectedCollection.Any(ns => ns.Id == changedTool.Id) || SelectedCollection.Any(s => s.Id == changedTool.Id) || OtherEditsCollection.Any(oe => oe.Id == changedTool.Id))
                return;

            OtherEditsCollection.Add(changedTool);

            // Only the change to false is assigned here, since the setter raises PropertyChanged
            // on every assignment.
            if (mOtherEditsIsEmpty)
                OtherEditsIsEmpty = false;
        }

        private void EditInstanceStatusCommandExecute(object selectedItem)
        {
            var toolDisplay = selectedItem as ToolDisplay;
            // Items that are not a ToolDisplay, null included, are ignored.
            if (!(selectedItem is ToolDisplay))
                return;

            toolDisplay.LaunchQuickStatusSessionEditor(Info);
        }

        public bool OtherEditsIsEmpty
        {
            get => mOtherEditsIsEmpty;
            // Unlike SelectedIsEmpty and NotSelectedIsEmpty, this setter raises PropertyChanged
            // even when the value is unchanged.
            set
            {
                mOtherEditsIsEmpty = value;
                OnPropertyChanged(nameof(OtherEditsIsEmpty));
            }
        }

        //We do a lot of bookkeeping to make sure no accidental commit of an outside edit if there are no changes.  This is most likely to occur when empty stations
        //are rescanned and the user clicks Finish without doing anything else.
        private void HandleScannedTags(List<string> scannedTags)
        {
            mSortingListActive = true;

            // Snapshot of outside edits; tools matched by the scanned tags are taken out of it,
            // and the remainder later replaces OtherEditsCollection, so a rescanned outside edit
            // moves into the issue or return list.
            var existingOtherEditsList = OtherEditsCollection.ToList();
            var combinedTools = SelectedCollection.ToList();
            combinedTools.AddRange(NotSelectedCollection.ToList());

            var toolsIssuedToEmployee = new List<ToolDisplay>();
            var toolsIssuedToOthers = new List<ToolDisplay>();
            var toolsNotIssued = new List<ToolDisplay>();
            var unrecognizedTags = new List<string>();

            // Only tags not already in either list are handled, and Except also drops duplicates.
            // For example, with tag A in the return list and scanned tags A, B, B, C, only B and C
            // are looked up.
            foreach (var newTag in scannedTags.Except(combinedTools.Select(etl => etl.ToolInfo.Tag)).ToList())
            {
                // An outside-edited tool with this tag is used and removed from the snapshot;
                // otherwise the tool is looked up among all tools of ToolListManager.
                var tool = existingOtherEditsList.FirstOrDefault(oect => oect.ToolInfo.Tag == newTag);

                if (tool != null)
                    existingOtherEditsList.Remove(tool);
                else
                    tool = ToolListManager.Tools.FirstOrDefault(t => t.ToolInfo.Tag == newTag);

                if (tool != null)
                {
                    // Each known tool is classed by its current issue state: not issued, issued to
                    // the current employee, or issued to someone else.
                    if (tool.IsIssued == false)
                        toolsNotIssued.Add(tool);
                    else if (tool.IsIssuedForEmployee(DeviceInfo.CurrentEmployee.Id))
                        toolsIssuedToEmployee.Add(tool);
                    else
                        toolsIssuedToOthers.Add(tool);
                }
                else
                {
                    unrecognizedTags.Add(newTag);
                }
            }

            if (unrecognizedTags.Count > 0)
            {
                Log.Write("Unrecognized tags: " + string.Join(", ", unrecognizedTags));
            }

            // The prompt names the single issuer, or uses the generic text when the tools belong
            // to more than one person; sorting waits for the answer, and mSortingListActive stays
            // set until CompleteHandleScannedTags clears it.
            if (toolsIssuedToOthers.Count > 0 && DeviceInfo.DeviceConfig.ReturnOthersToolPrompt)
            {
                var distinctIssuerNames = toolsIssuedToOthers.Select(tito => tito.IssuedTool.Employee.DisplayName).Distinct().ToList();
                var issuerName = distinctIssuerNames.Count > 1 ? GUIStrings.OtherUsers : distinctIssuerNames.First();
                new ToolControlGUI.Shared.SelectorButtons.DialogOverlayVM(string.Format(GUIStrings.AreYouReturningOtherUsersTool, issuerName), DeviceInfo, userResponse =>
                {
                    CompleteHandleScannedTags(toolsIssuedToEmployee, toolsIssuedToOthers, toolsNotIssued, existingOtherEditsList, userResponse);
                }).Launch();
            }
            else
            {
                // When no tool belongs to another user, or the prompt is off in the config, other
                // users' tools are treated as returns.
                CompleteHandleScannedTags(toolsIssuedToEmployee, toolsIssuedToOthers, toolsNotIssued, existingOtherEditsList, true);
            }
        }

        private void CompleteHandleScannedTags(List<ToolDisplay> toolsIssuedToEmployee, List<ToolDisplay> toolsIssuedToOthers, List<ToolDisplay> toolsNotIssued, List<ToolDisplay> existingOtherEditsList, bool returnOtherUsersTools)
        {
            // Runs before other users' tools are merged, so those the user chose not to return go
            // to the issue list without IssueOne being called on them.
            toolsNotIssued.ForEach(it => it.IssueOne(DeviceInfo.CurrentEmployee, DeviceInfo.EventInfo, null));

            if (returnOtherUsersTools)
                toolsIssuedToEmployee.AddRange(toolsIssuedToOthers);
            else
                toolsNotIssued.AddRange(toolsIssuedToOthers);

            // Every tool in the return list, including other users' tools when the user accepted,
            // gets a pending return.
            toolsIssuedToEmployee.ForEach(it => it.Return(null));

            NotSelectedCollection.AddRange(toolsNotIssued, false);
            SelectedCollection.AddRange(toolsIssuedToEmployee, false);

            NotSelectedIsEmpty = NotSelectedCollection.Count == 0;
            SelectedIsEmpty = SelectedCollection.Count == 0;

            // Outside edits that were not rescanned stay in the list; the ones moved by this scan
            // are dropped.
            OtherEditsCollection.ClearAndAddRange(existingOtherEditsList);
            OtherEditsIsEmpty = existingOtherEditsList.Count == 0;

            mSortingListActive = false;
        }

        public bool SelectedIsEmpty
        {
            get => mSelectedIsEmpty;
            set
            {
                if (mSelectedIsEmpty != value)
                {
                    mSelectedIsEmpty = value;
                    OnPropertyChanged(nameof(SelectedIsEmpty));
                }
            }
        }

        public bool NotSelectedIsEmpty
        {
            get => mNotSelectedIsEmpty;
            set
            {
                if (mNotSelectedIsEmpty != value)
                {
                    mNotSelectedIsEmpty = value;
                    OnPropertyChanged(nameof(NotSelectedIsEmpty));
                }
            }
        }

        public ICommand CheckOutCommand { get; }
        /// <summary>
        /// Check-out is only offered when nothing is queued for return, no commit is running and
        /// the session has not timed out.
        /// </summary>
        private bool CheckOutCommandCanExecute()
        {
            return SelectedCollection.Count == 0 && !mIsCommitting && !mInactivityTimedOut;
        }

        private void CheckOutCommandExecute()
        {
            // Checking and setting the flags under one lock stops a second check-out or return
            // from starting while this one runs or after the timeout.
            lock (mCommitLock)
            {
                if (mIsCommitting || mInactivityTimedOut)
                {
                    Log.Write(Log.Type.DEBUG, "Already started commit or inactivity timeout, exiting");
                    return;
                }

                mCommitIsCheckOut = true;
                mIsCommitting = true;
            }

            foreach (var nst in SelectedCollection)
                if (nst.CanCancelReturn())
                    nst.ReturnCancel(1);

            Action<(List<ToolDisplay> NotIssued, List<ToolDisplay> Issued)> printReceiptCallback = null;
            // A receipt callback is passed only when a supported printer is found; otherwise null
            // is passed.
            if (ReceiptMakerGeneric.IsPrintSupported(Info.Printers, out var printerName))
                printReceiptCallback = z => PrintReceiptCallback(printerName, z);

            // The commit receives FinalScanCheckIsValidToCommit, which rescans the portal and can
            // stop the check-out; the return commit gets no such check.
            new ToolCribTransactionCommitProcess(ToolListManager.Tools.ToList(), mConfirmedTools, DeviceInfo, DeviceInfo.DeviceLocation.Id,  DeviceInfo.CurrentEmployee, DeviceInfo.DeviceConfig, FinalScanCheckIsValidToCommit, printReceiptCallback: printReceiptCallback).Start(OnCheckOutCompleted);
        }


        /// <summary>
        /// Prints a portal receipt on the found printer from the two lists the commit process hands
        /// back.
        /// </summary>
        private void PrintReceiptCallback(string printerName, (List<ToolDisplay> NotIssued, List<ToolDisplay> Issued) tools)
        {
            var receiptMakerGeneric = new ReceiptMakerGeneric();
            receiptMakerGeneric.PrintPortalReceipt(Info, GUIStrings.ReceiptGenericHeader, printerName, ToolListManager.PrimaryHeader, tools.NotIssued, tools.Issued);
        }

        private bool FinalScanCheckIsValidToCommit()
        {
            var newTags = ScanForTags();
            return FinalScanTagsIsValidToCommit(newTags);
        }

        /// <summary>
        /// Stops a check-out when the final scan found a known tool that is not in the issue list.
        /// For example, with tag A in the issue list and scanned tags A, X and B, where X matches
        /// no tool and B is a known tool, B cancels the commit, a warning is shown and all three
        /// tags are sorted again through HandleScannedTags.
        /// </summary>
        private bool FinalScanTagsIsValidToCommit(List<string> tags)
        {
            mSortingListActive = true;

            //No removal of existing tools here, we don't want the user to pull them out after the inventory, it would cause the system to be more confused.
            var combinedTools = NotSelectedCollection.ToList();

            var unrecognizedTags = tags.Except(combinedTools.Select(etl => etl.ToolInfo.Tag)).ToList();

            bool toolAdded = false;
            foreach (var newTag in unrecognizedTags)
            {
                var tool = ToolListManager.Tools.FirstOrDefault(t => t.ToolInfo.Tag == newTag);

                if (tool != null)
                {
                    Log.Write(Log.Type.DEBUG, "Detected new tool tag, cancelling check out: " + tool.DisplayName);
                    toolAdded = true;
                    break;
                }
            }

            mSortingListActive = false;

            if (toolAdded)
            {
                new MessageOverlayVM(GUIStrings.PortalNewTagsDuringCheckOutWarning, Info, null, 10, true).Launch();
                HandleScannedTags(tags);
            }

            return !toolAdded;
        }

        private void OnCheckOutCompleted(CommitProcessResults result)
        {
            lock (mCommitLock)
            {
                // Cleared before OnFinished, which would otherwise only log and skip disposal.
                mIsCommitting = false;
            }

            if (result.Result.Condition == ConditionCodes.Success)
            {
                Log.Write("Tool issue completed");
                DeviceInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.None, GUIStrings.PortalExitPrompt));
                OnFinished();
                mCallback?.Invoke(true);
            }
            else
            {
                Log.Write("Tool issue failed: " + result.Result.DevInfo());

                // A failed check-out leaves the session open for another try unless the inactivity
                // timeout has already fired; then the session ends with false.
                if (mInactivityTimedOut)
                {
                    OnFinished();
                    mCallback?.Invoke(false);
                }
            }
        }

        //Rescan stuff - only used in the desk portal
        public ICommand RescanCommand { get; }
        private bool RescanCommandCanExecute()
        {
            return !mIsCommitting && !mInactivityTimedOut;
        }


        private void RescanCommandExecute()
        {
            var tags = ScanForTags();
            HandleScannedTags(tags);
        }

        /// <summary>
        /// Reads tags from the portal's tag reader for readTime while a progress overlay is shown,
        /// and OnRescanWaitComplete runs when the overlay completes. Returns null when the hardware
        /// is not a PortalHardware or has no tag reader.
        /// </summary>
        private List<string> ScanForTags()
        {
            if (DeviceInfo?.HardwareLayer?.HardwareInterface is PortalHardware portalHardware && portalHardware.HardwareLayer?.TagReaderInterface != null)
            {
                const int readTime = 2000;
                new ProgressBarOverlayVM(GUIStrings.Scanning, OnRescanWaitComplete, DeviceInfo, readTime, running: false).Launch();
                return portalHardware.HardwareLayer.TagReaderInterface.ReadTags(readTime).ReadTagInfoList.Select(ti => ti.EpcTag).ToList();
            }

            return null;
        }

        private void OnRescanWaitComplete()
        {
            mTakeImageCallback?.Invoke(PortalImageTriggerEvents.TakePortalImage_AfterStationRescan);
        }

        //Return stuff
        protected override bool FinishCommandCanExecute()
        {
            // A return may start when something is queued for return, or when the issue list is
            // empty.
            return (SelectedCollection.Count > 0 || NotSelectedCollection.Count == 0) && !mIsCommitting && !mInactivityTimedOut;
        }

        protected override void FinishCommandExecute()
        {
            lock (mCommitLock)
            {
                if (mIsCommitting || mInactivityTimedOut)
                {
                    Log.Write(Log.Type.DEBUG, "Already started commit or inactivity timeout, exiting");
                    return;
                }

                mCommitIsCheckOut = false;
                mIsCommitting = true;
            }

            // Pending issues in the issue list are cancelled where possible before the return
            // commit, mirroring the cancelled returns in the check-out path.
            foreach (var nst in NotSelectedCollection)
                if (nst.CanCancelIssue())
                    nst.IssueCancel(0);

            Action<(List<ToolDisplay> NotIssued, List<ToolDisplay> Issued)> printReceiptCallback = null;
            if (ReceiptMakerGeneric.IsPrintSupported(Info.Printers, out var printerName))
                printReceiptCallback = z => PrintReceiptCallback(printerName, z);

            new ToolCribTransactionCommitProcess(ToolListManager.Tools.ToList(), mConfirmedTools, DeviceInfo, DeviceInfo.DeviceLocation.Id, DeviceInfo.CurrentEmployee, DeviceInfo.DeviceConfig, printReceiptCallback: printReceiptCallback).Start(OnReturnCompleted);
        }

        private void OnReturnCompleted(CommitProcessResults result)
        {
            lock (mCommitLock)
            {
                mIsCommitting = false;
            }

            if (result.Result.Condition == ConditionCodes.Success)
            {
                Log.Write("Tool return completed");
                DeviceInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.None, GUIStrings.ReturnToolsToCrib));
                OnFinished();
                // Unlike a successful check-out, a successful return reports false to mCallback.
                mCallback?.Invoke(false);
            }
            else
            {
                Log.Write("Tool return failed: " + result.Result.DevInfo());

                if (mInactivityTimedOut)
                {
                    OnFinished();
                    mCallback?.Invoke(false);
                }
            }
        }

        /// <summary>
        /// While a commit runs this only logs; the completion handlers call it again after clearing
        /// mIsCommitting, and only then are the monitor and tool list disposed and the base finish
        /// run.
        /// </summary>
        protected override void OnFinished()
        {
            if (mIsCommitting)
            {
                Log.Write("Waiting for commit to finish before closing");
            }
            else
            {
                mAutoLogoutMonitor.InactivityTimeoutEvent -= OnInactivityTimeout;
                mAutoLogoutMonitor.Dispose();
                ToolListManager.Dispose();

                base.OnFinished();
            }
        }

        protected override void CancelCommandExecute()
        {
            base.CancelCommandExecute();

            // Every cancel reports false to mCallback, after the base cancel has run.
            mCallback?.Invoke(false);
        }

        protected override void ClearAllCommandExecute()
        {

            // Each tool leaving the return list has its pending return cancelled, or is issued
            // again when that is not possible, before the base clear runs.
            foreach (var selectedTool in SelectedCollection)
                ChangeFromNotIssuedToIssued(selectedTool);

            base.ClearAllCommandExecute();

            NotSelectedIsEmpty = NotSelectedCollection.Count == 0;
            // Set to true without counting the return list.
            SelectedIsEmpty = true;
        }

        /// <summary>
        /// Prepares a tool for the return list: a pending issue is cancelled when possible,
        /// otherwise the tool is returned. Null is ignored.
        /// </summary>
        private void ChangeFromIssuedToNotIssued(ToolDisplay tool)
        {
            if (tool != null)
            {
                if (tool.CanCancelIssue())
                    tool.IssueCancel(0);
                else
                    tool.Return();
            }
        }

        protected override void ClearCommandExecute(ToolDisplay tool)
        {
            ChangeFromNotIssuedToIssued(tool);

            base.ClearCommandExecute(tool);

            NotSelectedIsEmpty = NotSelectedCollection.Count == 0;
            SelectedIsEmpty = SelectedCollection.Count == 0;
        }

        protected override void SelectAllCommandExecute()
        {
            // Each tool in the issue list is first turned into a cancelled issue or a return, then
            // the base class selects them all.
            foreach (var nstool in NotSelectedCollection)
                ChangeFromIssuedToNotIssued(nstool);

            base.SelectAllCommandExecute();

            NotSelectedIsEmpty = true;
            SelectedIsEmpty = SelectedCollection.Count == 0;
        }

        protected override void SelectCommandExecute(ToolDisplay tool)
        {
            ChangeFromIssuedToNotIssued(tool);

            base.SelectCommandExecute(tool);

            NotSelectedIsEmpty = NotSelectedCollection.Count == 0;
            SelectedIsEmpty = SelectedCollection.Count == 0;
        }

        /// <summary>
        /// The reverse of ChangeFromIssuedToNotIssued, for a tool leaving the return list: a
        /// pending return is cancelled when possible, otherwise the tool is issued to the current
        /// employee. Null is ignored.
        /// </summary>
        private void ChangeFromNotIssuedToIssued(ToolDisplay tool)
        {
            if (tool != null)
            {
                if (tool.CanCancelReturn())
                    tool.ReturnCancel(1);
                else
                    tool.IssueOne(DeviceInfo.CurrentEmployee, DeviceInfo.EventInfo);
            }
        }

    }

}
